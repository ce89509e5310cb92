namespace %SAFE_NAMESPACE%;

interface

uses
  System;

type
  [Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObjectAttribute(0)]
  ThisAddIn = public partial class(Microsoft.Office.Tools.Outlook.OutlookAddIn)
  assembly
    Application: %SAFE_HOST_TYPE%;
    %SAFE_CTP_DECL%
  protected
    method Initialize; override;
    method FinishInitialization; override;
    method OnShutdown; override;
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

method ThisAddIn.OnShutdown;
begin
  self.ThisAddIn_Shutdown(self, System.EventArgs.Empty);
  %SAFE_CTP_DISPOSE%
  inherited OnShutdown;
end;

end.
