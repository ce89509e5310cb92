namespace %SAFE_NAMESPACE%;

interface

type
  %SAFE_CLASS_NAME% = public partial class
  public
    constructor;
  end;

implementation

constructor %SAFE_CLASS_NAME%;
begin
  InitializeComponent;
end;

end.
