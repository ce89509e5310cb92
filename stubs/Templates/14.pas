namespace %SAFE_NAMESPACE%.Properties;

interface

type
  Resources = class
  private
    class var fResourceManager: System.Resources.ResourceManager;
  public
    class property ResourceManager: System.Resources.ResourceManager read fResourceManager;
  end;

implementation

end.
