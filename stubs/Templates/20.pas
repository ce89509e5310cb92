namespace %SAFE_NAMESPACE%;

interface

type
  %SAFE_CLASS_NAME% = public partial class(Microsoft.Office.Tools.Ribbon.OfficeRibbon)
  private
    components: System.ComponentModel.IContainer;
    method InitializeComponent;
  assembly
    Tab1: Microsoft.Office.Tools.Ribbon.RibbonTab;
  end;

implementation

method %SAFE_CLASS_NAME%.InitializeComponent;
begin
  self.Tab1 := new Microsoft.Office.Tools.Ribbon.RibbonTab();
  self.Tab1.Label := 'TabAddIns';
  self.Name := '%SAFE_CLASS_NAME%';
  self.RibbonType := '%SAFE_RIBBON_TYPE%';
  self.Tabs.Add(self.Tab1);
end;

end.
