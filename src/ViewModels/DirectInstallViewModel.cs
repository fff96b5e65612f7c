/*
 * Holds the direct-install dialog's state. LoadDomainsAsync fills the domains, choosing a domain
 * reloads its prefixes, and the command creates the URL once both a domain and a prefix are
 * chosen. A successful creation stores the server's queue names, in the same order as the printer
 * list passed in, and sets CreatedUrl, which turns CanInstall on.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AlroDor.Core.Models;
using SYDATRA.Services;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.ViewModels
{
    /// <summary>
    /// The direct-install window: choose a domain and a prefix, then create the URL for the
    /// selected printers; the queue names the server assigned are kept for the install.
    /// </summary>
    public class DirectInstallViewModel : ViewModelBase
    {
        private readonly IDirectInstallWorkflowService _workflowService;
        private readonly List<PrinterInfo> _printers;
        private DirectInstallDomainResponse? _selectedDomain;
        private DirectInstallPrefixResponse? _selectedPrefix;
        private string _statusMessage = string.Empty;
        private string? _createdUrl;

        public DirectInstallViewModel(IDirectInstallWorkflowService workflowService, List<PrinterInfo> printers)
        {
            _workflowService = workflowService;
            _printers = printers;
            // Enabled only when both a domain and a prefix are chosen; CreateUrlAsync is started
            // without being awaited.
            CreateUrlCommand = new RelayCommand(_ => _ = CreateUrlAsync(), _ => SelectedDomain != null && SelectedPrefix != null);
        }

        public ObservableCollection<DirectInstallDomainResponse> Domains { get; } = new();
        public ObservableCollection<DirectInstallPrefixResponse> Prefixes { get; } = new();
        public ICommand CreateUrlCommand { get; }
        public List<string> CreatedQueueNames { get; private set; } = new();

        public DirectInstallDomainResponse? SelectedDomain
        {
            get => _selectedDomain;
            set
            {
                // Prefixes are reloaded only when the domain actually changes, and that load is
                // not awaited.
                if (SetProperty(ref _selectedDomain, value))
                {
                    _ = LoadPrefixesAsync();
                }
            }
        }

        public DirectInstallPrefixResponse? SelectedPrefix
        {
            get => _selectedPrefix;
            set
            {
                // CanExecuteChanged is raised on every set, even an unchanged one, so
                // LoadPrefixesAsync picking the first prefix also refreshes the command after a
                // domain change.
                SetProperty(ref _selectedPrefix, value);
                ((RelayCommand)CreateUrlCommand).RaiseCanExecuteChanged();
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public string? CreatedUrl
        {
            get => _createdUrl;
            private set
            {
                if (SetProperty(ref _createdUrl, value))
                {
                    OnPropertyChanged(nameof(CanInstall));
                }
            }
        }

        public bool CanInstall => CreatedUrl != null;

        public async Task LoadDomainsAsync()
        {
            var response = await _workflowService.GetDomainsAsync();
            Domains.Clear();
            foreach (var domain in DirectInstallUiPolicy.GetSelectableDomains(response.Domains))
            {
                Domains.Add(domain);
            }

            // The previous choice is looked up by DomainId in the refreshed list, so a reload
            // keeps it while it is still offered; this set also starts the prefix load.
            SelectedDomain = DirectInstallUiPolicy.SelectDomainAfterRefresh(Domains, SelectedDomain?.DomainId);
            StatusMessage = response.ErrorCode == null ? $"프린터 {_printers.Count}대" : DirectInstallUiPolicy.BuildStatusMessage(response, "도메인을 불러오지 못했습니다.");
        }

        private async Task LoadPrefixesAsync()
        {
            // Cleared first, so a null domain or a failed load leaves no prefixes from the
            // previous domain.
            Prefixes.Clear();
            if (SelectedDomain == null)
            {
                return;
            }

            var response = await _workflowService.GetPrefixesAsync(SelectedDomain.DomainId);
            foreach (var prefix in DirectInstallUiPolicy.GetSelectablePrefixes(response.Prefixes, SelectedDomain.IsPrefixAssignmentScoped, DirectInstallUiPolicy.CanSelectNoPrefix(SelectedDomain)))
            {
                Prefixes.Add(prefix);
            }

            // Null when the list is empty, which disables the command.
            SelectedPrefix = Prefixes.FirstOrDefault();
            if (response.ErrorCode != null)
            {
                StatusMessage = DirectInstallUiPolicy.BuildStatusMessage(response, "접두사를 불러오지 못했습니다.");
            }
        }

        private async Task CreateUrlAsync()
        {
            var response = await _workflowService.CreateInstallUrlAsync(_printers, SelectedDomain!, SelectedPrefix!);
            // A missing URL counts as a failure even without an error code; the previous URL and
            // queue names are then kept.
            if (response.ErrorCode != null || response.Url == null)
            {
                StatusMessage = DirectInstallUiPolicy.BuildStatusMessage(response, "바로설치 URL을 생성하지 못했습니다.");
                return;
            }

            // Queue names are stored before the URL, so a listener woken by the CanInstall change
            // already finds the names that belong to that URL.
            CreatedQueueNames = response.QueueNames;
            CreatedUrl = response.Url;
            StatusMessage = $"바로설치 URL: {response.Url} ({string.Join(", ", response.QueueNames)})";
        }
    }
}
