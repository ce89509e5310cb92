namespace %SAFE_NAMESPACE%.Properties;

interface

type
  Settings = partial class(System.Configuration.ApplicationSettingsBase)
  private
    class var fDefault: Settings := Settings(System.Configuration.ApplicationSettingsBase.Synchronized(new Settings));
  public
    class property &Default: Settings read fDefault;
  end;

implementation

end.
