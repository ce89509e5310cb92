namespace %SAFE_NAMESPACE%;

interface

uses
  System;

type
  [Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObjectAttribute(0)]
  ThisAddIn = public partial class(Microsoft.VisualStudio.Tools.Applications.Runtime.OfficeEntryPoint)
  assembly
    Application: %SAFE_HOST_TYPE%;
    %SAFE_CTP_DECL%
  public
    method Initialize; override;
    method FinishInitialization; override;
  end;

implementation

method ThisAddIn.Initialize;
begin
  inherited Initialize;
  self.Application := self.GetHostItem<%SAFE_HOST_TYPE%>(typeOf(%SAFE_HOST_TYPE%), 'Application');
  %SAFE_CTP_INIT%
  %SAFE_CTP_BEGININIT%
  %SAFE_CTP_ENDINIT%
end;

method ThisAddIn.FinishInitialization;
begin
  self.ThisAddIn_Startup(self, System.EventArgs.Empty);
end;

end.
