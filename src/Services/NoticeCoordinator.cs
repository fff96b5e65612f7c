/*
 * Shows the first notice from the notice service through a callback. LoadAsync shows it when
 * called. Once the timer is started, every 30 minutes notices are refreshed from the web and then
 * shown again. Stop disposes the timer and clears it, so StartRefreshTimer can create a new one
 * later.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;

namespace SYDATRA.Services
{
    /// <summary>
    /// Hands the newest notice to the window: once at start-up, then on a refresh timer.
    /// </summary>
    public class NoticeCoordinator
    {
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(30);

        private readonly INoticeService _noticeService;
        private readonly Action<NoticeInfo> _showNotice;
        private Timer? _refreshTimer;

        public NoticeCoordinator(INoticeService noticeService, Action<NoticeInfo> showNotice)
        {
            _noticeService = noticeService;
            _showNotice = showNotice;
        }

        public async Task LoadAsync()
        {
            var container = await _noticeService.LoadNoticeContainerAsync();
            // With no notices an empty NoticeInfo is shown, so the callback always receives a
            // value.
            _showNotice(container.Notices.FirstOrDefault() ?? new NoticeInfo());
        }

        public void StartRefreshTimer()
        {
            // ??= keeps an existing timer on repeated calls; the first tick comes one interval
            // after starting, and ticks run on thread-pool threads with the refresh task
            // discarded.
            _refreshTimer ??= new Timer(_ => _ = RefreshAsync(), null, RefreshInterval, RefreshInterval);
        }

        public void Stop()
        {
            _refreshTimer?.Dispose();
            _refreshTimer = null;
        }

        private async Task RefreshAsync()
        {
            await _noticeService.RefreshNoticeFromWebAsync();
            await LoadAsync();
        }
    }
}
