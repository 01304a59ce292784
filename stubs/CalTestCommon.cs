// Stand-in for the framework's Agilent.CalTest.Common: the buttons a popup dialog returns.
namespace Agilent.CalTest.Common
{
    public enum PopupDialogResult
    {
        DecisionButton1 = 1,
        DecisionButton2 = 2
    }
}
