using System;
using System.IO;
using System.Linq;
using System.Windows;
using SYDATRA.Services;

namespace SYDATRA.Views
{
    /// <summary>
    /// Shows what the installed queues print with: their PrintTicket dump, parsed and formatted.
    /// </summary>
    public partial class TestPrinterWindow : Window
    {
        private readonly PrintTicketService _printTicketService;

        public TestPrinterWindow(PrintTicketService printTicketService, WindowsPrinterService windowsPrinterService)
        {
            InitializeComponent();
            _printTicketService = printTicketService;
            Loaded += async (_, _) => QueueList.ItemsSource = await windowsPrinterService.GetInstalledPrinterNamesAsync();
        }

        private void OnInspect(object sender, RoutedEventArgs e)
        {
            var names = QueueList.SelectedItems.Cast<string>().ToList();
            if (names.Count == 0)
            {
                return;
            }

            try
            {
                var dumpPath = _printTicketService.DumpToFile(names);
                ReportBox.Text = PrintTicketFileParser.FormatResults(PrintTicketFileParser.ParseFile(dumpPath), File.ReadAllText(dumpPath));
            }
            catch (Exception ex)
            {
                ReportBox.Text = $"PrintTicket을 읽지 못했습니다: {ex.Message}";
            }
        }
    }
}
