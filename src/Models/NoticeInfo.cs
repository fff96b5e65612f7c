using System;

namespace SYDATRA.Models
{
    /// <summary>
    /// A notice of the server, shown in the window.
    /// </summary>
    public class NoticeInfo
    {
        public string Title { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public string? Url { get; set; }
        public DateTime? PostedAt { get; set; }
    }
}
