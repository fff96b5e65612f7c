namespace SYDATRA.Services
{
    /// <summary>
    /// A quick-install ("바로설치") prefix the server offers: "HQ-" gives queues HQ-001, HQ-002...
    /// </summary>
    public class DirectInstallPrefixResponse
    {
        public int EffectivePrefixId { get; set; }
        public string? Prefix { get; set; }
        public int SequenceWidth { get; set; }
        public bool IsActive { get; set; }
        public int? AssignedToMemberId { get; set; }
        public bool? IsAssignedToCurrentMember { get; set; }
        public bool IsNoPrefixOption { get; set; }

        /// <summary>The choice of numbering without a prefix.</summary>
        public static DirectInstallPrefixResponse CreateNoPrefixOption()
        {
            return new DirectInstallPrefixResponse
            {
                Prefix = string.Empty,
                IsActive = true,
                IsNoPrefixOption = true
            };
        }
    }

    public class DirectInstallDomainResponse
    {
        public int DomainId { get; set; }
        public string? DomainName { get; set; }
        public bool? CanManagePrefixes { get; set; }
        public bool IsPrefixAssignmentScoped { get; set; }
        /// <summary>Required, Optional or None.</summary>
        public string? PrefixPolicy { get; set; }
    }

    /// <summary>The prefixes of a domain, or the server's error.</summary>
    public class DirectInstallResponse
    {
        public string? ErrorCode { get; set; }
        public string? Message { get; set; }
        public System.Collections.Generic.List<DirectInstallPrefixResponse> Prefixes { get; set; } = new();
    }

    /// <summary>A created direct-install URL with the queue names it assigned, or the server's error.</summary>
    public class DirectInstallCreateResponse
    {
        public string? ErrorCode { get; set; }
        public string? Message { get; set; }
        public string? Url { get; set; }
        public System.Collections.Generic.List<string> QueueNames { get; set; } = new();
    }

    public class DirectInstallDomainsResponse
    {
        public string? ErrorCode { get; set; }
        public string? Message { get; set; }
        public System.Collections.Generic.List<DirectInstallDomainResponse> Domains { get; set; } = new();
    }
}
