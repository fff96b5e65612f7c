/*
 * Shows the app's styled dialog as a modal replacement for MessageBox. The standard button set is
 * mapped to Korean button labels, the main window becomes the owner when there is one, and the
 * result is read from the dialog's Tag after it closes.
 */
using System.Windows;
using SYDATRA.Views;

namespace SYDATRA.Services
{
    /// <summary>
    /// Custom MessageBox 서비스 - 전역에서 Dialog 사용 가능
    /// </summary>
    public static class MessageBoxService
    {
        /// <summary>
        /// 스타일된 메시지박스를 표시합니다.
        /// </summary>
        public static MessageBoxResult Show(string message, string title = "", 
            MessageBoxButton buttons = MessageBoxButton.OK, 
            MessageBoxImage icon = MessageBoxImage.None, string url = null)
        {
            var dialog = new StyledMessageDialog();
            
            // MessageBoxButton을 버튼 텍스트 배열로 변환
            string[] configButtons;
            switch (buttons)
            {
                case MessageBoxButton.OKCancel:
                    configButtons = new[] { "확인", "취소" };
                    break;
                case MessageBoxButton.YesNo:
                    configButtons = new[] { "예", "아니오" };
                    break;
                case MessageBoxButton.YesNoCancel:
                    configButtons = new[] { "예", "아니오", "취소" };
                    break;
                // OK and any other value get a single confirm button.
                default:
                    configButtons = new[] { "확인" };
                    break;
            }

            // Null when there is no running application or main window.
            dialog.Owner = Application.Current?.MainWindow;
            dialog.Configure(message, title, configButtons, icon, url);
            // Blocks until the dialog closes. If the dialog never sets Tag, the result is None.
            dialog.ShowDialog();

            // Tag에서 MessageBoxResult 추출
            return (MessageBoxResult)(dialog.Tag ?? MessageBoxResult.None);
        }
    }
}
