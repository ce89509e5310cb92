namespace %SAFE_NAMESPACE%;

interface

uses
  System;

type
  ThisAddIn = public partial class
  private
    method ThisAddIn_Startup(sender: System.Object; e: System.EventArgs);
    method ThisAddIn_Shutdown(sender: System.Object; e: System.EventArgs);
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

end.
