/*
 * Static helpers that decide what a direct-install screen can offer and say. Prefix lists are
 * filtered by activity and member assignment, then a number-only option may be added before
 * sorting. Domain lists drop entries without a name, and a refresh keeps the earlier domain when
 * it is still listed. Known error codes are mapped to fixed Korean status messages, with the
 * server message or a caller-supplied fallback used otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using SYDATRA.Services;

namespace SYDATRA.ViewModels
{
    public static class DirectInstallUiPolicy
    {
        public static IReadOnlyList<DirectInstallPrefixResponse> GetSelectablePrefixes(
            IEnumerable<DirectInstallPrefixResponse>? prefixes,
            bool isPrefixAssignmentScoped,
            bool allowNoPrefix)
        {
            // A null sequence gives an empty list; only active prefixes whose effective id is
            // above zero pass.
            var activePrefixes = prefixes?
                .Where(prefix => prefix.IsActive && prefix.EffectivePrefixId > 0)
                .ToList()
                ?? new List<DirectInstallPrefixResponse>();

            // In scoped mode only prefixes assigned to the current member remain; otherwise,
            // unassigned prefixes are also kept.
            var selectablePrefixes = isPrefixAssignmentScoped
                ? activePrefixes.Where(prefix => prefix.IsAssignedToCurrentMember == true)
                : activePrefixes.Where(IsSelectableForDomainOwner);

            return BuildPrefixOptions(selectablePrefixes, allowNoPrefix);
        }

        public static bool CanSelectNoPrefix(DirectInstallDomainResponse? domain)
        {
            if (domain == null)
            {
                return false;
            }

            // All three conditions must hold, and the policy text is compared case-insensitively,
            // so "optional" also counts.
            return domain.CanManagePrefixes == true
                && !domain.IsPrefixAssignmentScoped
                && (string.Equals(domain.PrefixPolicy, "Optional", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(domain.PrefixPolicy, "None", System.StringComparison.OrdinalIgnoreCase));
        }

        public static IReadOnlyList<DirectInstallDomainResponse> GetSelectableDomains(IEnumerable<DirectInstallDomainResponse>? domains)
        {
            return domains?
                .Where(domain => !string.IsNullOrWhiteSpace(domain.DomainName))
                .ToList()
                ?? new List<DirectInstallDomainResponse>();
        }

        public static DirectInstallDomainResponse? SelectDomainAfterRefresh(
            IEnumerable<DirectInstallDomainResponse>? domains,
            int? previousDomainId)
        {
            var selectableDomains = GetSelectableDomains(domains);

            // When the earlier domain is still in the filtered list it stays selected.
            if (previousDomainId.HasValue)
            {
                var previousDomain = selectableDomains.FirstOrDefault(domain => domain.DomainId == previousDomainId.Value);
                if (previousDomain != null)
                {
                    return previousDomain;
                }
            }

            // Falls back to the first selectable domain, or null when none remain.
            return selectableDomains.FirstOrDefault();
        }

        private static IReadOnlyList<DirectInstallPrefixResponse> BuildPrefixOptions(
            IEnumerable<DirectInstallPrefixResponse> selectablePrefixes,
            bool allowNoPrefix)
        {
            var options = selectablePrefixes.ToList();

            // The no-prefix entry is added only when no option is already number-only, so two such
            // entries are never shown.
            if (allowNoPrefix && !options.Any(IsNumberOnlyPrefix))
            {
                options.Add(DirectInstallPrefixResponse.CreateNoPrefixOption());
            }

            // Number-only options sort first (key 0), then trimmed prefix text case-insensitively,
            // then sequence width. For example, "b", "A" and a no-prefix entry come out as
            // no-prefix, "A", "b".
            return options
                .OrderBy(prefix => !IsNumberOnlyPrefix(prefix) ? 1 : 0)
                .ThenBy(prefix => NormalizePrefix(prefix.Prefix), System.StringComparer.OrdinalIgnoreCase)
                .ThenBy(prefix => prefix.SequenceWidth)
                .ToList();
        }

        public static string BuildStatusMessage(string? errorCode, string? message, string fallbackMessage)
        {
            // Code groups are checked in this order: permission, then subscription, then released
            // assignment. Only when the code matches none of them is the server message or the
            // fallback used.
            if (IsErrorCode(errorCode, "Unauthorized", "Forbidden", "AccessDenied", "PrefixNotAllowed", "DomainNotAllowed"))
            {
                return "바로설치 권한이 없습니다. 관리자에게 권한 또는 접두사 배정을 확인해 주세요.";
            }

            if (IsErrorCode(errorCode, "SubscriptionExpired", "EnterpriseSubscriptionExpired", "MemberSubscriptionExpired"))
            {
                return "구독 기간이 만료되어 바로설치 URL을 생성할 수 없습니다. 구독 상태를 확인해 주세요.";
            }

            if (IsErrorCode(errorCode, "PrefixAssignmentReleased", "PrefixAssignmentInactive", "PrefixAssignmentNotFound"))
            {
                return "배정된 접두사가 해제되었습니다. 관리자에게 배정을 다시 요청해 주세요.";
            }

            // A message that is blank or only whitespace is skipped in favour of the fallback.
            if (!string.IsNullOrWhiteSpace(message))
            {
                return message;
            }

            return fallbackMessage;
        }

        /// <summary>
        /// The three overloads pass a null response's missing code and message through, which ends
        /// at the fallback.
        /// </summary>
        public static string BuildStatusMessage(DirectInstallResponse? response, string fallbackMessage)
        {
            return BuildStatusMessage(response?.ErrorCode, response?.Message, fallbackMessage);
        }

        public static string BuildStatusMessage(DirectInstallCreateResponse? response, string fallbackMessage)
        {
            return BuildStatusMessage(response?.ErrorCode, response?.Message, fallbackMessage);
        }

        public static string BuildStatusMessage(DirectInstallDomainsResponse? response, string fallbackMessage)
        {
            return BuildStatusMessage(response?.ErrorCode, response?.Message, fallbackMessage);
        }

        /// <summary>
        /// A null actual code equals none of the expected codes, so the result is false.
        /// </summary>
        private static bool IsErrorCode(string? actualErrorCode, params string[] expectedErrorCodes)
        {
            return expectedErrorCodes.Any(expectedErrorCode =>
                string.Equals(actualErrorCode, expectedErrorCode, System.StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsSelectableForDomainOwner(DirectInstallPrefixResponse prefix)
        {
            // A prefix with no assigned member is open to the domain owner.
            return !prefix.AssignedToMemberId.HasValue || prefix.IsAssignedToCurrentMember == true;
        }

        private static bool IsNumberOnlyPrefix(DirectInstallPrefixResponse prefix)
        {
            return prefix.IsNoPrefixOption || string.IsNullOrWhiteSpace(prefix.Prefix);
        }

        private static string NormalizePrefix(string? prefix)
        {
            return string.IsNullOrWhiteSpace(prefix) ? string.Empty : prefix.Trim();
        }
    }
}
