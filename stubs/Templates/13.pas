namespace %SAFE_NAMESPACE%;

interface

uses
  System.Reflection,
  System.Runtime.CompilerServices,
  System.Runtime.InteropServices,
  %SAFE_EXCEL_TOOLS%
  System.Security;

[assembly: AssemblyTitle('%SAFE_NAMESPACE%')]
[assembly: AssemblyDescription('')]
[assembly: AssemblyProduct('%SAFE_NAMESPACE%')]
[assembly: AssemblyVersion('1.0.0.0')]
[assembly: AssemblyKeyFile('%SAFE_SNK_FILE%')]
[assembly: ComVisible(false)]
[assembly: Guid('%SAFE_GUID%')]
%SAFE_EXCEL_LOCAL%

implementation

end.
