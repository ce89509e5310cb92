namespace %SAFE_NAMESPACE%;

interface

uses
  System;

type
  ThisAddIn = public partial class
  private
    method ThisAddIn_Startup(sender: System.Object; e: System.EventArgs);
    method ThisAddIn_Shutdown(sender: System.Object; e: System.EventArgs);
  protected
    method RequestService(serviceGuid: Guid): Object; override;
  end;

implementation

method ThisAddIn.ThisAddIn_Startup(sender: System.Object; e: System.EventArgs);
begin
  %SAFE_CLASS_NAME%.Initialize(self, typeOf(%SAFE_CLASS_NAME%));
end;

method ThisAddIn.ThisAddIn_Shutdown(sender: System.Object; e: System.EventArgs);
begin
  %SAFE_CLASS_NAME%.Finalize(self);
end;

method ThisAddIn.RequestService(serviceGuid: Guid): Object;
begin
  if serviceGuid = typeOf(Microsoft.Office.Interop.Outlook.FormRegionStartup).GUID then
    exit %SAFE_CLASS_NAME%.CurrentInstance;
  exit inherited RequestService(serviceGuid);
end;

end.
