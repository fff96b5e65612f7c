/*
 * Reads a printer's page counters and toner levels over SNMP and returns them as one
 * PrinterCounterData result. CollectCountersAsync runs the blocking work on the thread pool.
 * CollectCounters checks the address and OID mappings, reads the counters named by the JSON
 * CounterFormula, then reads toner levels, and finally derives IsReachable and IsSuccess from what
 * was recorded. Every step fills the same result object in place, so toner steps can skip colour
 * slots that are already set. All reads go through SnmpGet, which picks the protocol version per
 * mapping and turns the reply into a string that callers try to parse as a number.
 */
using AlroDor.Core.Models;
using AlroDor.Core.Services.Calculators;
using AlroDor.Core.Services.Decoders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace AlroDor.Core.Services
{
    /// <summary>
    /// Counter 수집 서비스 구현
    /// </summary>
    public class CounterCollectionService : ICounterCollectionService
    {
        private readonly SnmpDecoderFactory _decoderFactory;

        public CounterCollectionService()
        {
            _decoderFactory = new SnmpDecoderFactory();
        }

        public async Task<PrinterCounterData> CollectCountersAsync(Printer printer)
        {
            // The SNMP calls below are synchronous and each can wait up to 10 seconds for a reply,
            // so the whole collection is moved off the caller's thread.
            return await Task.Run(() => CollectCounters(printer));
        }

        private PrinterCounterData CollectCounters(Printer printer)
        {
            // The result starts as a timestamped failure, so each early return hands back only an
            // ErrorMessage.
            var counterData = new PrinterCounterData
            {
                CollectedAt = DateTime.Now,
                IsSuccess = false
            };

            try
            {
                // This check comes before IPAddress.Parse. Any non-empty string that is not an IP
                // literal still throws there and is reported by the outer catch.
                if (string.IsNullOrEmpty(printer.IpAddress))
                {
                    counterData.ErrorMessage = "IP 주소가 없습니다.";
                    return counterData;
                }

                if (!printer.OidMappings.Any())
                {
                    counterData.ErrorMessage = "OID 매핑이 구성되어 있지 않습니다.";
                    return counterData;
                }

                var endpoint = new IPEndPoint(IPAddress.Parse(printer.IpAddress), 161);
                var community = new OctetString(printer.Community);

                // Without a formula the method returns here, so no toner levels are read either.
                if (!string.IsNullOrEmpty(printer.CounterFormula))
                {
                    CollectWithFormula(printer, endpoint, community, counterData);
                }
                else
                {
                    counterData.IsSuccess = false;
                    counterData.ErrorMessage = "CounterFormula가 설정되지 않았습니다. 관리자에게 문의하세요.";
                    return counterData;
                }

                // Toner is read even when counter collection failed, so toner levels can still
                // make the printer reachable or successful.
                CollectToner(printer, endpoint, community, counterData);

                // Individual OID reads that failed were caught and recorded, so the printer counts
                // as reachable only when some read got an answer: a counter reading without a
                // request error, or a toner level.
                counterData.IsReachable = counterData.OidVerificationData?.Any(v => v.Error == null || v.RawValue != string.Empty) == true
                    || counterData.BlackTonerLevel != null || counterData.CyanTonerLevel != null
                    || counterData.MagentaTonerLevel != null || counterData.YellowTonerLevel != null;
                // IsSuccess can become true here while CollectWithFormula has set an ErrorMessage,
                // as long as the black toner level was read.
                counterData.IsSuccess = counterData.TotalPrintCount > 0
                    || counterData.BlackTonerLevel != null;
            }
            catch (Exception ex)
            {
                // The FormatException from IPAddress.Parse, and anything else not caught further
                // down, ends here.
                counterData.ErrorMessage = $"수집 오류: {ex.Message}";
                counterData.IsSuccess = false;
            }

            return counterData;
        }

        /// <summary>
        /// Counter 수식을 사용하여 수집 (하드코딩 없음).
        /// </summary>
        private void CollectWithFormula(Printer printer, IPEndPoint endpoint, OctetString community, PrinterCounterData counterData)
        {
            try
            {
                // A JsonException from deserialization goes to the catch at the end of this
                // method, not to the caller's catch.
                var formula = ParseAndNormalizeFormula(printer.CounterFormula);

                // The formula is null for blank text or for the JSON literal null.
                if (formula == null || (!formula.BlackItems.Any() && !formula.ColorItems.Any()))
                {
                    counterData.IsSuccess = false;
                    counterData.ErrorMessage = "CounterFormula에 유효한 항목이 없습니다.";
                    return;
                }

                // Counter values are keyed by OidFunctionId, which is the key CounterCalculator
                // looks up for each formula item.
                var oidValues = new Dictionary<int, long>();
                var oidVerificationData = new List<OidVerificationData>();

                // Items used by both the black and colour lists are deduplicated, so each OID is
                // queried only once.
                foreach (var item in BuildCollectionItems(formula))
                {
                    // Items with no matching mapping are skipped and leave no verification entry,
                    // so they never show up in the failure text.
                    var oidMapping = FindOidMapping(printer, item);
                    if (oidMapping == null)
                        continue;

                    try
                    {
                        string value = SnmpGet(endpoint, community, oidMapping.Oid, oidMapping.SnmpVersion);

                        oidVerificationData.Add(new OidVerificationData
                        {
                            FunctionName = oidMapping.FunctionName ?? item.FunctionName,
                            RawValue = value
                        });

                        // Only numeric replies feed the calculation. An item matched by name takes
                        // the mapping's id so its value is stored under a non-zero key. The item
                        // is the same object held in the formula's lists, so the calculator sees
                        // that id too.
                        if (long.TryParse(value, out long counterValue))
                        {
                            if (item.OidFunctionId == 0)
                            {
                                item.OidFunctionId = oidMapping.OidFunctionId;
                            }

                            oidValues[item.OidFunctionId] = counterValue;
                        }
                        else if (!string.IsNullOrEmpty(value))
                        {
                            // The last entry is the one added just above. A non-numeric reply
                            // keeps its RawValue, so it still counts toward IsReachable.
                            var lastVerification = oidVerificationData.LastOrDefault();
                            if (lastVerification != null)
                            {
                                lastVerification.Error = $"비정상 응답: {value}";
                            }
                        }
                    }
                    catch (Exception snmpEx)
                    {
                        string errorMessage;
                        // A timeout means no reply arrived. An ErrorException carries the error
                        // status that the agent returned in its response.
                        if (snmpEx is Lextm.SharpSnmpLib.Messaging.TimeoutException)
                        {
                            errorMessage = "응답 시간 초과 (Timeout)";
                        }
                        else if (snmpEx is ErrorException snmpErrorEx)
                        {
                            errorMessage = $"SNMP 에러 ({snmpErrorEx.Body?.Pdu().ErrorStatus})";
                        }
                        else
                        {
                            errorMessage = snmpEx.Message;
                        }

                        oidVerificationData.Add(new OidVerificationData
                        {
                            FunctionName = oidMapping.FunctionName ?? item.FunctionName,
                            RawValue = string.Empty,
                            Error = errorMessage
                        });
                    }
                }

                // At least one OID returned a number. Items whose read failed are simply absent
                // from oidValues when the calculator runs.
                if (oidValues.Any())
                {
                    long blackValue = CounterCalculator.CalculateBlack(formula, oidValues);
                    long colorValue = CounterCalculator.CalculateColor(formula, oidValues);

                    // The casts to int are unchecked, so a value above int.MaxValue wraps instead
                    // of throwing.
                    counterData.BlackPrintCount = (int)blackValue;
                    counterData.ColorPrintCount = (int)colorValue;
                    // The total is the sum of the two parts: black 1200 plus colour 300 gives
                    // 1500.
                    counterData.TotalPrintCount = (int)(blackValue + colorValue);

                    counterData.OidVerificationData = oidVerificationData.Any()
                        ? oidVerificationData
                        : null;
                }
                else
                {
                    // Only entries with an Error are listed, each as "FunctionName: Error" and
                    // joined with commas.
                    var failedFunctions = oidVerificationData
                        .Where(v => !string.IsNullOrEmpty(v.Error))
                        .Select(v => $"{v.FunctionName}: {v.Error}")
                        .ToList();

                    string errorDetail = failedFunctions.Any()
                        ? string.Join(", ", failedFunctions)
                        : "OID 값을 읽을 수 없습니다.";

                    counterData.IsSuccess = false;
                    counterData.ErrorMessage = $"카운터 수집 실패: {errorDetail}";
                    counterData.OidVerificationData = oidVerificationData.Any()
                        ? oidVerificationData
                        : null;
                }
            }
            catch (JsonException ex)
            {
                counterData.IsSuccess = false;
                counterData.ErrorMessage = $"CounterFormula JSON 파싱 오류: {ex.Message}";
            }
        }

        /// <summary>
        /// Property names match case-insensitively. A formula that fills only Items is treated as
        /// all-black by moving Items into BlackItems.
        /// </summary>
        private static CounterFormula? ParseAndNormalizeFormula(string? formulaJson)
        {
            if (string.IsNullOrWhiteSpace(formulaJson))
                return null;

            var formula = JsonSerializer.Deserialize<CounterFormula>(formulaJson, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (formula != null
                && !formula.BlackItems.Any()
                && !formula.ColorItems.Any()
                && formula.Items.Any())
            {
                formula.BlackItems = formula.Items;
            }

            return formula;
        }

        /// <summary>
        /// The key is the id when it is positive, otherwise the function name. For example, items
        /// {id 5}, {id 5} and {name "X", id 0} give two reads, and the first item of each group is
        /// kept.
        /// </summary>
        private static List<CounterFormulaItem> BuildCollectionItems(CounterFormula formula)
        {
            return formula.BlackItems
                .Concat(formula.ColorItems)
                .GroupBy(i => i.OidFunctionId > 0 ? i.OidFunctionId.ToString() : i.FunctionName)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// The first mapping in list order wins if it matches either the positive id or, ignoring
        /// case, the function name.
        /// </summary>
        private static OidMappingInfo? FindOidMapping(Printer printer, CounterFormulaItem item)
        {
            return printer.OidMappings.FirstOrDefault(m =>
                (item.OidFunctionId > 0 && m.OidFunctionId == item.OidFunctionId)
                || (!string.IsNullOrEmpty(item.FunctionName)
                    && (m.FunctionName?.Equals(item.FunctionName, StringComparison.OrdinalIgnoreCase) ?? false)));
        }

        /// <summary>
        /// Picks counter-like mappings by category or by keyword in the function name, in Priority
        /// order. Each slot takes the first non-negative integer reply that fits it, and read
        /// failures are ignored.
        /// </summary>
        private void CollectLegacy(Printer printer, IPEndPoint endpoint, OctetString community, PrinterCounterData counterData)
        {
            var counterMappings = printer.OidMappings
                .Where(m => m.Category?.ToLower() == "counter"
                    || m.FunctionName?.ToLower().Contains("total") == true
                    || m.FunctionName?.ToLower().Contains("print") == true
                    || m.FunctionName?.ToLower().Contains("count") == true)
                .OrderBy(m => m.Priority);

            foreach (var mapping in counterMappings)
            {
                try
                {
                    string value = SnmpGet(endpoint, community, mapping.Oid, mapping.SnmpVersion);

                    if (!int.TryParse(value, out int counter) || counter < 0)
                    {
                        continue;
                    }

                    string funcName = mapping.FunctionName?.ToLower() ?? "";

                    // A total of zero counts as unset, so a later total mapping can still replace
                    // it.
                    if (funcName.Contains("total") && (counterData.TotalPrintCount ?? 0) == 0)
                    {
                        counterData.TotalPrintCount = counter;
                    }
                    else if ((funcName.Contains("black") || funcName.Contains("mono")) && counterData.BlackPrintCount == null)
                    {
                        counterData.BlackPrintCount = counter;
                    }
                    else if (funcName.Contains("color") && counterData.ColorPrintCount == null)
                    {
                        counterData.ColorPrintCount = counter;
                    }
                }
                catch (Exception)
                {
                }
            }

            // When no total was read, it falls back to black plus colour, with missing parts
            // counted as zero.
            if ((counterData.TotalPrintCount ?? 0) == 0)
            {
                counterData.TotalPrintCount = (counterData.BlackPrintCount ?? 0) + (counterData.ColorPrintCount ?? 0);
            }
        }

        /// <summary>
        /// 토너 정보 수집
        /// </summary>
        private void CollectToner(Printer printer, IPEndPoint endpoint, OctetString community, PrinterCounterData counterData)
        {
            // The calculation path runs first. Keyword scanning follows unless all three colour
            // levels were found or there are no mappings. Black is not part of that check, so a
            // mono printer continues to the scan, which fills only slots that are still null.
            if (printer.TonerCalculation != null)
            {
                CollectTonerWithCalculation(printer, endpoint, community, counterData);

                if ((counterData.CyanTonerLevel != null && counterData.MagentaTonerLevel != null && counterData.YellowTonerLevel != null)
                    || !printer.OidMappings.Any())
                {
                    return;
                }
            }

            // Mappings qualify by a supply or toner category, or by "toner" in the function name.
            var tonerMappings = printer.OidMappings.Where(m =>
                m.Category?.ToLower() == "supply" ||
                m.Category?.ToLower() == "toner" ||
                m.FunctionName?.ToLower().Contains("toner") == true);

            foreach (var mapping in tonerMappings)
            {
                try
                {
                    string value = SnmpGet(endpoint, community, mapping.Oid, mapping.SnmpVersion);

                    if (!int.TryParse(value, out int level))
                        continue;

                    // The reply is parsed twice: the int parse only screens out non-numeric text,
                    // and the percentage comes from the string overload. Results outside -3 to 100
                    // are dropped.
                    int percentage = TonerCalculator.CalculatePercent(value);
                    if (percentage < -3 || percentage > 100)
                        continue;

                    string funcName = mapping.FunctionName?.ToLower() ?? "";

                    // Order matters because black is tried first, and each colour keeps the first
                    // mapping that matches it. Single-letter keywords match only as delimited
                    // tokens, so "toner_c" becomes cyan while "cyan toner" does not match "k".
                    if (counterData.BlackTonerLevel == null && StringContainsAny(funcName, "black", "k", "흑백", "bk"))
                        counterData.BlackTonerLevel = percentage;
                    else if (counterData.CyanTonerLevel == null && StringContainsAny(funcName, "cyan", "c", "시안"))
                        counterData.CyanTonerLevel = percentage;
                    else if (counterData.MagentaTonerLevel == null && StringContainsAny(funcName, "magenta", "m", "마젠타"))
                        counterData.MagentaTonerLevel = percentage;
                    else if (counterData.YellowTonerLevel == null && StringContainsAny(funcName, "yellow", "y", "노랑"))
                        counterData.YellowTonerLevel = percentage;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// TonerCalculation 기반 토너 수집
        /// </summary>
        private void CollectTonerWithCalculation(Printer printer, IPEndPoint endpoint, OctetString community, PrinterCounterData counterData)
        {
            // Each colour is read separately. A colour whose read fails or whose mapping is
            // missing gets null rather than stopping the others.
            var tonerCalc = printer.TonerCalculation!;

            ApplyTonerLevelByColor(printer, endpoint, community, tonerCalc.CalculationMethod, "Black", level => counterData.BlackTonerLevel = level);
            ApplyTonerLevelByColor(printer, endpoint, community, tonerCalc.CalculationMethod, "Cyan", level => counterData.CyanTonerLevel = level);
            ApplyTonerLevelByColor(printer, endpoint, community, tonerCalc.CalculationMethod, "Magenta", level => counterData.MagentaTonerLevel = level);
            ApplyTonerLevelByColor(printer, endpoint, community, tonerCalc.CalculationMethod, "Yellow", level => counterData.YellowTonerLevel = level);
        }

        private void ApplyTonerLevelByColor(
            Printer printer,
            IPEndPoint endpoint,
            OctetString community,
            string method,
            string colorName,
            Action<int?> assignLevel)
        {
            // The level is assigned even when it is null. That does not clear an earlier value,
            // because at this point every slot is still unset.
            var level = GetTonerLevelByFunctionName(printer, endpoint, community, method, colorName);
            assignLevel(level);
        }

        private int? GetTonerLevelByFunctionName(Printer printer, IPEndPoint endpoint, OctetString community, string method, string colorName)
        {
            try
            {
                // For example, method "MaxAndRemaining" with colour "Cyan" looks for mappings
                // named "CyanTonerRemaining" and "CyanTonerLevelMax".
                var (levelFunctionName, maxFunctionName) = ResolveTonerFunctionNames(method, colorName);
                if (string.IsNullOrEmpty(levelFunctionName))
                    return null;

                var levelMapping = printer.OidMappings.FirstOrDefault(m =>
                    m.FunctionName?.Equals(levelFunctionName, StringComparison.OrdinalIgnoreCase) == true);

                if (levelMapping == null)
                    return null;

                // A non-numeric level reply gives null. A missing or non-numeric max reply only
                // leaves the max unset.
                if (!int.TryParse(SnmpGet(endpoint, community, levelMapping.Oid, levelMapping.SnmpVersion), out int levelValue))
                    return null;

                int? maxValue = null;
                if (!string.IsNullOrEmpty(maxFunctionName))
                {
                    var maxMapping = printer.OidMappings.FirstOrDefault(m =>
                        m.FunctionName?.Equals(maxFunctionName, StringComparison.OrdinalIgnoreCase) == true);

                    if (maxMapping != null && int.TryParse(SnmpGet(endpoint, community, maxMapping.Oid, maxMapping.SnmpVersion), out int parsedMax))
                        maxValue = parsedMax;
                }

                // A missing max is passed to the calculator as 0.
                return TonerCalculator.CalculatePercent(method, levelValue, maxValue ?? 0);
            }
            catch (Exception)
            {
                // Timeouts and SNMP errors from either read end here as null. So does the
                // exception thrown by a null method.
                return null;
            }
        }

        private static (string levelFunctionName, string? maxFunctionName) ResolveTonerFunctionNames(string method, string colorName)
        {
            // The method name is compared case-insensitively. Unknown methods fall back to a
            // single "{colour}TonerLevel" reading with no max.
            return method.ToLowerInvariant() switch
            {
                "maxandremaining" or "maxandcurrent" => ($"{colorName}TonerRemaining", $"{colorName}TonerLevelMax"),
                "maxandused" => ($"{colorName}TonerUsed", $"{colorName}TonerLevelMax"),
                _ => ($"{colorName}TonerLevel", null)
            };
        }

        /// <summary>
        /// This works like GetTonerLevelByFunctionName but takes raw OIDs and uses the default
        /// protocol version for both reads.
        /// </summary>
        private int? GetTonerLevel(IPEndPoint endpoint, OctetString community, string levelOid, string? maxOid, string method, string colorName)
        {
            if (string.IsNullOrEmpty(levelOid))
                return null;

            try
            {
                string levelValue = SnmpGet(endpoint, community, levelOid);

                if (!int.TryParse(levelValue, out int current))
                    return null;

                int? maxOrRemaining = null;
                if (!string.IsNullOrEmpty(maxOid))
                {
                    string maxValue = SnmpGet(endpoint, community, maxOid);
                    if (int.TryParse(maxValue, out int max))
                        maxOrRemaining = max;
                }

                return TonerCalculator.CalculatePercent(method, current, maxOrRemaining ?? 0);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private string SnmpGet(IPEndPoint endpoint, OctetString community, string oid, string? snmpVersion = null)
        {
            // The request asks for a single variable with a 10000 ms timeout. If no reply arrives,
            // the library throws its TimeoutException, which callers catch.
            var result = Messenger.Get(GetVersionCode(snmpVersion), endpoint, community,
                new List<Variable> { new Variable(new ObjectIdentifier(oid)) },
                10000);

            if (result.Any())
            {
                // Only the first returned variable is used. An empty result becomes an empty
                // string, which fails every numeric parse.
                return ConvertSnmpValue(result[0].Data);
            }

            return string.Empty;
        }

        private VersionCode GetVersionCode(string? snmpVersion)
        {
            // Matching ignores case. A null or unrecognised version uses V2.
            return snmpVersion?.ToLower() switch
            {
                "v1" => VersionCode.V1,
                "v2" or "v2c" => VersionCode.V2,
                "v3" => VersionCode.V3,
                _ => VersionCode.V2
            };
        }

        private string ConvertSnmpValue(ISnmpData data)
        {
            // Numeric SNMP types become decimal strings, OctetString goes through
            // DecodeOctetString, and any other type uses its ToString text.
            return data.TypeCode switch
            {
                SnmpType.Integer32 => (data as Integer32)?.ToInt32().ToString() ?? "",
                SnmpType.Counter32 => (data as Counter32)?.ToUInt32().ToString() ?? "",
                SnmpType.Gauge32 => (data as Gauge32)?.ToUInt32().ToString() ?? "",
                SnmpType.Counter64 => (data as Counter64)?.ToUInt64().ToString() ?? "",
                SnmpType.OctetString => DecodeOctetString(data as OctetString),
                _ => data.ToString() ?? ""
            };
        }

        private string DecodeOctetString(OctetString? octetString)
        {
            if (octetString == null)
                return "";

            var bytes = octetString.GetRaw();

            if (bytes.Length == 0)
                return "";

            var str = System.Text.Encoding.ASCII.GetString(bytes).Trim();

            // Text digits are returned as they are before the byte path runs, so the ASCII bytes
            // "1234" stay "1234" instead of being read as a binary number.
            if (int.TryParse(str, out _))
                return str;

            // Short non-numeric strings are read as big-endian integers: bytes 0x01 0x2C give 300.
            // Four bytes whose top bit is set produce a negative number.
            if (bytes.Length <= 4)
            {
                int intValue = 0;
                for (int i = 0; i < bytes.Length; i++)
                {
                    intValue = (intValue << 8) | bytes[i];
                }
                return intValue.ToString();
            }

            // Longer non-numeric replies are returned as trimmed ASCII text, which the numeric
            // parses in the callers reject.
            return str;
        }

        /// <summary>
        /// The comparison is case-sensitive, so callers lowercase the text first. A keyword matches
        /// the whole text, or a token set off by spaces, underscores or hyphens at the start, end
        /// or middle. Keywords longer than two characters also match anywhere as a substring. For
        /// example, "k" matches "toner k" but not "backup", and "bk" matches "bk_toner" but not
        /// "abkx".
        /// </summary>
        internal static bool StringContainsAny(string text, params string[] keywords)
        {
            foreach (var keyword in keywords)
            {
                if (text == keyword)
                    return true;

                if (text.StartsWith($"{keyword} ") || text.StartsWith($"{keyword}_") || text.StartsWith($"{keyword}-"))
                    return true;

                if (text.EndsWith($" {keyword}") || text.EndsWith($"_{keyword}") || text.EndsWith($"-{keyword}"))
                    return true;

                if (text.Contains($" {keyword} ") || text.Contains($"_{keyword}_") || text.Contains($"-{keyword}-"))
                    return true;

                if (text.Contains($" {keyword}_") || text.Contains($"_{keyword} "))
                    return true;

                if (keyword.Length > 2 && text.Contains(keyword))
                    return true;
            }

            return false;
        }
    }
}
