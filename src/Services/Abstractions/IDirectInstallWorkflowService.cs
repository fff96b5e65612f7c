using System.Collections.Generic;
using System.Threading.Tasks;
using AlroDor.Core.Models;

namespace SYDATRA.Services.Abstractions
{
    /// <summary>
    /// The server side of direct install ("바로설치"): domains, their prefixes, and URLs that
    /// install the chosen printers under queue names the server numbers. Server errors come back
    /// as ErrorCode and Message, never thrown.
    /// </summary>
    public interface IDirectInstallWorkflowService
    {
        Task<DirectInstallDomainsResponse> GetDomainsAsync();
        Task<DirectInstallResponse> GetPrefixesAsync(int domainId);
        Task<DirectInstallCreateResponse> CreateInstallUrlAsync(
            IEnumerable<PrinterInfo> printers,
            DirectInstallDomainResponse domain,
            DirectInstallPrefixResponse prefix);
    }
}
