// Stand-in for WPF's message box enums (PresentationFramework), for the tests on Linux only: the
// values a service's message callback is given and answers with. Not WPF.
namespace System.Windows;

public enum MessageBoxButton
{
    OK = 0,
    OKCancel = 1,
    YesNoCancel = 3,
    YesNo = 4
}

public enum MessageBoxImage
{
    None = 0,
    Error = 16,
    Question = 32,
    Warning = 48,
    Information = 64
}

public enum MessageBoxResult
{
    None = 0,
    OK = 1,
    Cancel = 2,
    Yes = 6,
    No = 7
}
