/*
 * Reads values from SNMP agents by GET, either one OID or a batch, with fallback between v1 and
 * v2. It also collects subtrees by WALK, using either the library's walker or a GETNEXT or GETBULK
 * loop that this class drives itself. The public GET helpers funnel into the versioned
 * GetSnmpValue or the versioned batch GetSnmpValues. They merge the per-version dictionaries so
 * that a blank from the second version never replaces a value found by the first. Walk entry
 * points parse the address, normalize options, pick a strategy, then turn each returned variable
 * into text through FormatVariableValue. The class holds only constants, no instance fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace AlroDor.Core.Services
{
    public class SnmpCommunicationService
    {
        /// <summary>
        /// Passed to the SharpSnmpLib calls in milliseconds, so 3000 means each request waits three
        /// seconds before the library raises its timeout.
        /// </summary>
        private const int DefaultTimeout = 3000;
        private const int DefaultWalkTimeout = 3000;
        /// <summary>
        /// Caps for the GETNEXT and GETBULK loops: each loop stops at 100000 collected variables or
        /// 20000 requests, whichever comes first. With GETNEXT each request yields at most one
        /// variable, so the request cap is reached first. With GETBULK at, say, 50 repetitions, the
        /// item cap can end the walk after 2000 requests.
        /// </summary>
        private const int MaxDirectWalkItems = 100000;
        private const int MaxDirectWalkRequests = 20000;

        /// <summary>
        /// Tries SNMP v1 first and asks again with v2 only when v1 gives null. Null covers
        /// timeouts, errors, marker values and blank text alike, so a silent agent can take up to
        /// twice the timeout.
        /// </summary>
        public string GetSnmpValue(
            IPEndPoint endpoint,
            OctetString community,
            string oid,
            int timeout = DefaultTimeout)
        {
            var result = GetSnmpValue(VersionCode.V1, endpoint, community, oid, timeout);
            if (result != null)
            {
                return result;
            }

            return GetSnmpValue(VersionCode.V2, endpoint, community, oid, timeout);
        }

        public Dictionary<string, string> GetSnmpValues(
            IPEndPoint endpoint,
            OctetString community,
            IEnumerable<string> oids,
            int timeout = DefaultTimeout)
        {
            // Blank OIDs are dropped and duplicates removed with ordinal comparison, so an OID
            // listed twice is sent once. Every surviving OID starts as a null entry, so the caller
            // sees each requested key even if no version answers it.
            var distinctOids = (oids ?? Enumerable.Empty<string>())
                .Where(oid => !string.IsNullOrWhiteSpace(oid))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            var results = distinctOids.ToDictionary(oid => oid, _ => (string)null, StringComparer.Ordinal);
            if (distinctOids.Count == 0)
            {
                return results;
            }

            // The whole list goes out as one v1 GET first. If that request fails, the versioned
            // batch returns all nulls and every OID moves on to the v2 retry below.
            var versionOneBatch = GetSnmpValues(VersionCode.V1, endpoint, community, distinctOids, timeout);
            MergeSnmpResults(results, versionOneBatch);

            // Only keys still blank after v1 are requested again, so an OID answered by v1 is
            // neither asked twice nor replaced.
            var unresolvedOids = results
                .Where(pair => string.IsNullOrWhiteSpace(pair.Value))
                .Select(pair => pair.Key)
                .ToList();

            if (unresolvedOids.Count > 0)
            {
                var versionTwoBatch = GetSnmpValues(VersionCode.V2, endpoint, community, unresolvedOids, timeout);
                MergeSnmpResults(results, versionTwoBatch);
            }

            return results;
        }

        /// <summary>
        /// Same v1-then-v2 order as the batch variant, but each OID gets its own GET. An error for
        /// one OID therefore cannot cost the answers for the others, as it can inside a single
        /// multi-variable request.
        /// </summary>
        public Dictionary<string, string> GetSnmpValuesIndividuallyWithFallback(
            IPEndPoint endpoint,
            OctetString community,
            IEnumerable<string> oids,
            int timeout = DefaultTimeout)
        {
            var oidList = NormalizeOidList(oids);

            var versionOneResults = GetSnmpValuesIndividually(VersionCode.V1, endpoint, community, oidList, timeout);
            // versionOneResults has one entry per normalized OID, null where v1 failed. Only those
            // keys are retried with v2, and the merge fills them in place in the v1 dictionary
            // that is returned.
            var unresolvedOids = versionOneResults
                .Where(pair => string.IsNullOrWhiteSpace(pair.Value))
                .Select(pair => pair.Key)
                .ToList();

            if (unresolvedOids.Count > 0)
            {
                var versionTwoResults = GetSnmpValuesIndividually(VersionCode.V2, endpoint, community, unresolvedOids, timeout);
                MergeSnmpResults(versionOneResults, versionTwoResults);
            }

            return versionOneResults;
        }

        public Dictionary<string, string> GetSnmpValuesIndividually(
            VersionCode version,
            IPEndPoint endpoint,
            OctetString community,
            IEnumerable<string> oids,
            int timeout = DefaultTimeout)
        {
            var oidList = NormalizeOidList(oids);
            if (oidList.Count == 0)
            {
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }

            // Each worker writes only its own index in this array, so no locking is needed and the
            // values line up with oidList by position when the dictionary is built below.
            var values = new string[oidList.Count];
            // Parallelism equals the OID count, so ten OIDs may issue up to ten GETs at once
            // against the same agent. The total wait can then approach one timeout rather than
            // ten.
            Parallel.For(
                0,
                oidList.Count,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = oidList.Count
                },
                index =>
                {
                    // GetSnmpValue already turns its failures into null. This catch keeps any
                    // other exception from a worker out of Parallel.For, which would otherwise
                    // rethrow it wrapped in an AggregateException after the loop.
                    try
                    {
                        values[index] = GetSnmpValue(version, endpoint, community, oidList[index], timeout);
                    }
                    catch
                    {
                        values[index] = null;
                    }
                });

            return oidList
                .Select((oid, index) => new KeyValuePair<string, string>(oid, values[index]))
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        }

        /// <summary>
        /// Shared by the per-OID paths: null input becomes empty, blank strings are dropped and
        /// duplicates are removed by ordinal comparison, keeping first-seen order.
        /// </summary>
        private static List<string> NormalizeOidList(IEnumerable<string> oids)
        {
            return (oids ?? Enumerable.Empty<string>())
                .Where(oid => !string.IsNullOrWhiteSpace(oid))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Single GET for one OID under the given version. It returns the trimmed text of the first
        /// returned variable, or null in four cases: the agent reports NoSuchObject, NoSuchInstance
        /// or EndOfMibView; the text is blank; nothing comes back; or anything throws. Both
        /// GetSnmpValue(endpoint, ...) and GetSnmpValuesIndividually call it for each OID.
        /// </summary>
        public virtual string GetSnmpValue(
            VersionCode version,
            IPEndPoint endpoint,
            OctetString community,
            string oid,
            int timeout = DefaultTimeout)
        {
            try
            {
                var result = Messenger.Get(
                    version,
                    endpoint,
                    community,
                    new List<Variable>
                    {
                        new Variable(new ObjectIdentifier(oid))
                    },
                    timeout);

                if (result.Count > 0)
                {
                    var value = result[0].Data;
                    if (!(value is NoSuchObject) &&
                        !(value is NoSuchInstance) &&
                        !(value is EndOfMibView))
                    {
                        // ToString gives the library's text form of the data, for example an
                        // integer 42 becomes "42". Surrounding spaces are trimmed, and all-space
                        // text counts as no value.
                        var text = value.ToString();
                        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
                    }
                }
            }
            catch
            {
                // SNMP 응답 없음 또는 설정 불일치
                return null;
            }

            return null;
        }

        /// <summary>
        /// Performs the same single GET as GetSnmpValue but records why it failed instead of
        /// collapsing every failure into null. UsedVersion is set before the call, so even an
        /// exception result reports which version was tried.
        /// </summary>
        public SnmpGetDiagnosticResult TryGetSnmpValueDetailed(
            VersionCode version,
            IPEndPoint endpoint,
            OctetString community,
            string oid,
            int timeout = DefaultTimeout)
        {
            var result = new SnmpGetDiagnosticResult
            {
                UsedVersion = version
            };

            try
            {
                var variables = Messenger.Get(
                    version,
                    endpoint,
                    community,
                    new List<Variable>
                    {
                        new Variable(new ObjectIdentifier(oid))
                    },
                    timeout);

                // An empty variable list and a blank value both map to EmptyValue. They differ
                // only in their message text, which is the only way a caller can tell a missing
                // varbind from a present but empty one.
                if (variables == null || variables.Count == 0)
                {
                    result.Status = SnmpGetDiagnosticStatus.EmptyValue;
                    result.ErrorMessage = "응답이 비어 있습니다.";
                    return result;
                }

                var value = variables[0].Data;
                // Each of the three SNMP marker types gets its own status, letting the caller
                // distinguish an unknown object from a missing instance or the end of the MIB
                // view.
                if (value is NoSuchObject)
                {
                    result.Status = SnmpGetDiagnosticStatus.NoSuchObject;
                    result.ErrorMessage = "NoSuchObject";
                    return result;
                }

                if (value is NoSuchInstance)
                {
                    result.Status = SnmpGetDiagnosticStatus.NoSuchInstance;
                    result.ErrorMessage = "NoSuchInstance";
                    return result;
                }

                if (value is EndOfMibView)
                {
                    result.Status = SnmpGetDiagnosticStatus.EndOfMibView;
                    result.ErrorMessage = "EndOfMibView";
                    return result;
                }

                var text = value?.ToString();
                if (string.IsNullOrWhiteSpace(text))
                {
                    result.Status = SnmpGetDiagnosticStatus.EmptyValue;
                    result.ErrorMessage = "응답 값이 비어 있습니다.";
                    return result;
                }

                result.Status = SnmpGetDiagnosticStatus.Success;
                result.Value = text?.Trim();
                result.ErrorMessage = null;
                return result;
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException ex)
            {
                // Library timeouts get their own status, so the status alone shows a silent or
                // unreachable agent. SnmpException and any other exception both become Exception,
                // with the message kept.
                result.Status = SnmpGetDiagnosticStatus.Timeout;
                result.ErrorMessage = ex.Message;
                return result;
            }
            catch (SnmpException ex)
            {
                result.Status = SnmpGetDiagnosticStatus.Exception;
                result.ErrorMessage = ex.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.Status = SnmpGetDiagnosticStatus.Exception;
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// The fallback order here is v2 then v1, the reverse of the non-diagnostic GetSnmpValue.
        /// Either success is returned as is. When both fail, the result carries v1's version and
        /// status, and the message joins both attempts, such as "v2: Timeout (...) | v1:
        /// NoSuchObject (NoSuchObject)", with "-" standing in for a null message.
        /// </summary>
        public SnmpGetDiagnosticResult TryGetSnmpValueDetailedWithFallback(
            IPEndPoint endpoint,
            OctetString community,
            string oid,
            int timeout = DefaultTimeout)
        {
            var versionTwoResult = TryGetSnmpValueDetailed(VersionCode.V2, endpoint, community, oid, timeout);
            if (versionTwoResult.IsSuccess)
            {
                return versionTwoResult;
            }

            var versionOneResult = TryGetSnmpValueDetailed(VersionCode.V1, endpoint, community, oid, timeout);
            if (versionOneResult.IsSuccess)
            {
                return versionOneResult;
            }

            return new SnmpGetDiagnosticResult
            {
                UsedVersion = versionOneResult.UsedVersion,
                Status = versionOneResult.Status,
                Value = null,
                ErrorMessage = $"v2: {versionTwoResult.Status} ({versionTwoResult.ErrorMessage ?? "-"}) | v1: {versionOneResult.Status} ({versionOneResult.ErrorMessage ?? "-"})"
            };
        }

        #region Batch SNMP GET

        /// <summary>
        /// Sends every normalized OID in one GET and fills the pre-seeded dictionary from the
        /// response. Any exception returns the dictionary as it stands, which is all nulls because
        /// nothing is filled before the response arrives.
        /// </summary>
        public Dictionary<string, string> GetSnmpValues(
            VersionCode version,
            IPEndPoint endpoint,
            OctetString community,
            IEnumerable<string> oids,
            int timeout = DefaultTimeout)
        {
            var oidList = (oids ?? Enumerable.Empty<string>())
                .Where(oid => !string.IsNullOrWhiteSpace(oid))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            var results = oidList.ToDictionary(oid => oid, _ => (string)null, StringComparer.Ordinal);
            if (oidList.Count == 0)
            {
                return results;
            }

            try
            {
                var variables = oidList
                    .Select(oid => new Variable(new ObjectIdentifier(oid)))
                    .ToList();

                var response = Messenger.Get(
                    version,
                    endpoint,
                    community,
                    variables,
                    timeout);

                foreach (var variable in response)
                {
                    // Responses are matched to requests by the variable's dotted OID text. A
                    // returned OID that is not textually one of the requested keys is skipped, and
                    // that request's key stays null.
                    var requestedOid = variable.Id.ToString();
                    if (!results.ContainsKey(requestedOid))
                    {
                        continue;
                    }

                    var value = variable.Data;
                    // Marker values are stored as null rather than as their marker text, so the
                    // public fallback treats them as unresolved and retries them with v2.
                    if (value is NoSuchObject || value is NoSuchInstance || value is EndOfMibView)
                    {
                        results[requestedOid] = null;
                        continue;
                    }

                    var text = value?.ToString();
                    results[requestedOid] = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
                }
            }
            catch
            {
                return results;
            }

            return results;
        }

        /// <summary>
        /// Copies only non-blank values, so a null or whitespace answer from a later attempt never
        /// erases an earlier one. Source keys absent from target are added.
        /// </summary>
        private static void MergeSnmpResults(
            IDictionary<string, string> target,
            IReadOnlyDictionary<string, string> source)
        {
            foreach (var pair in source)
            {
                if (!string.IsNullOrWhiteSpace(pair.Value))
                {
                    target[pair.Key] = pair.Value;
                }
            }
        }

        #endregion
        #region SNMP WALK

        /// <summary>
        /// SNMP WALK
        /// </summary>
        public async Task<List<(string OID, string Value)>> WalkAsync(
            string ipAddress,
            string community = "public",
            string rootOid = "1.3.6.1.2.1",
            VersionCode version = VersionCode.V2,
            int timeout = DefaultTimeout,
            SnmpWalkOptions walkOptions = null)
        {
            // The whole walk runs on a thread-pool thread because the SharpSnmpLib calls below
            // block. An unparsable address yields an empty list. Any later exception is reported
            // to DiagnosticProgress and swallowed, returning the list built so far, which is empty
            // when the walk itself threw.
            return await Task.Run(() =>
            {
                var results = new List<(string OID, string Value)>();

                if (!IPAddress.TryParse(ipAddress, out var ipAddr))
                {
                    return results;
                }

                // Port 161 is the standard SNMP agent port; the walk methods take no port
                // argument.
                var endpoint = new IPEndPoint(ipAddr, 161);
                var startOid = new ObjectIdentifier(rootOid);

                try
                {
                    var normalizedWalkOptions = NormalizeWalkOptions(walkOptions);
                    var communityString = new OctetString(community);

                    // Default mode uses the library's Messenger.Walk, and every other mode goes
                    // through the class's own GETNEXT or GETBULK loop, which receives no count
                    // progress here.
                    var variables = normalizedWalkOptions.ExecutionMode == SnmpWalkExecutionMode.Default
                        ? ExecuteDefaultWalk(version, endpoint, communityString, startOid, timeout)
                        : ExecuteDirectWalk(version, endpoint, communityString, startOid, timeout, normalizedWalkOptions, null);

                    foreach (var variable in variables)
                    {
                        var value = FormatVariableValue(variable);
                        results.Add((variable.Id.ToString(), value));
                    }
                }
                catch (Lextm.SharpSnmpLib.Messaging.TimeoutException ex)
                {
                    walkOptions?.DiagnosticProgress?.Report($"SNMP WALK 타임아웃 - {ex.Message}");
                }
                catch (SnmpException ex)
                {
                    walkOptions?.DiagnosticProgress?.Report($"SNMP WALK 예외 - {DescribeException(ex)}");
                }
                catch (Exception ex)
                {
                    walkOptions?.DiagnosticProgress?.Report($"SNMP WALK 예외 - {DescribeException(ex)}");
                }

                return results;
            });
        }

        /// <summary>
        /// SNMP WALK with Progress
        /// </summary>
        public async Task<List<(string OID, string Value)>> WalkWithProgressAsync(
            string ipAddress,
            string community,
            string rootOid,
            VersionCode version,
            IProgress<int> countProgress = null,
            int timeout = DefaultTimeout,
            SnmpWalkOptions walkOptions = null)
        {
            return await Task.Run(() => ExecuteWalkWithProgressSync(ipAddress, community, rootOid, version, countProgress, timeout, walkOptions));
        }

        /// <summary>
        /// Synchronous body of WalkWithProgressAsync. Unlike WalkAsync it catches nothing, so walk
        /// failures propagate through the returned task to the awaiting caller. An unparsable
        /// address still returns an empty list.
        /// </summary>
        private List<(string OID, string Value)> ExecuteWalkWithProgressSync(
            string ipAddress,
            string community,
            string rootOid,
            VersionCode version,
            IProgress<int> countProgress,
            int timeout,
            SnmpWalkOptions walkOptions)
        {
            var results = new List<(string OID, string Value)>();

            if (!IPAddress.TryParse(ipAddress, out var ipAddr))
            {
                return results;
            }

            var endpoint = new IPEndPoint(ipAddr, 161);
            var startOid = new ObjectIdentifier(rootOid);
            var communityString = new OctetString(community);
            var normalizedWalkOptions = NormalizeWalkOptions(walkOptions);

            // Only the GETNEXT and GETBULK loops receive countProgress, because they can report
            // while requests are in flight. The library walk returns only at the end, so its count
            // is reported afterwards in the loop below.
            var variables = normalizedWalkOptions.ExecutionMode == SnmpWalkExecutionMode.Default
                ? ExecuteDefaultWalk(version, endpoint, communityString, startOid, timeout)
                : ExecuteDirectWalk(version, endpoint, communityString, startOid, timeout, normalizedWalkOptions, countProgress);

            var lastReportedCount = 0;
            // Reporting in this loop is limited to Default mode, so counts the GETNEXT and GETBULK
            // loops already sent during the walk are not sent twice.
            var shouldReportProgressUpdates = normalizedWalkOptions.ExecutionMode == SnmpWalkExecutionMode.Default;

            for (var index = 0; index < variables.Count; index++)
            {
                var variable = variables[index];
                var value = FormatVariableValue(variable);
                results.Add((variable.Id.ToString(), value));

                var currentCount = index + 1;
                // Reports after at least 10 items below 100 and 50 from then on, counted from the
                // last report, and always on the final item. For 230 items the reports are 10, 20,
                // ..., 90, then 140, 190 and 230. The count 100 is skipped because only 10 items
                // have passed since 90.
                var progressInterval = currentCount < 100 ? 10 : 50;
                if (shouldReportProgressUpdates &&
                    (currentCount - lastReportedCount >= progressInterval || currentCount == variables.Count))
                {
                    countProgress?.Report(currentCount);
                    lastReportedCount = currentCount;
                }
            }

            if (shouldReportProgressUpdates && variables.Count != lastReportedCount)
            {
                countProgress?.Report(variables.Count);
            }

            return results;
        }

        /// <summary>
        /// Delegates to Messenger.Walk with WithinSubtree, so the library stops once OIDs leave the
        /// start subtree. Results arrive only after the whole walk finishes, and its exceptions are
        /// not caught here.
        /// </summary>
        private static List<Variable> ExecuteDefaultWalk(
            VersionCode version,
            IPEndPoint endpoint,
            OctetString community,
            ObjectIdentifier startOid,
            int timeout)
        {
            var variables = new List<Variable>();
            Messenger.Walk(
                version,
                endpoint,
                community,
                startOid,
                variables,
                timeout,
                WalkMode.WithinSubtree);
            return variables;
        }

        /// <summary>
        /// Chooses GETBULK only for the GetBulk and NextThenBulk modes, and only when the version
        /// is not v1, since SNMPv1 has no GETBULK. Every other case, including those modes under
        /// v1, uses the GETNEXT loop.
        /// </summary>
        private static List<Variable> ExecuteDirectWalk(
            VersionCode version,
            IPEndPoint endpoint,
            OctetString community,
            ObjectIdentifier startOid,
            int timeout,
            SnmpWalkOptions walkOptions,
            IProgress<int> countProgress)
        {
            if ((walkOptions.ExecutionMode == SnmpWalkExecutionMode.GetBulk ||
                 walkOptions.ExecutionMode == SnmpWalkExecutionMode.NextThenBulk) &&
                version != VersionCode.V1)
            {
                return ExecuteGetBulkWalk(
                    version,
                    endpoint,
                    community,
                    startOid,
                    timeout,
                    walkOptions.BulkMaxRepetitions,
                    countProgress,
                    walkOptions.DiagnosticProgress);
            }

            return ExecuteGetNextWalk(version, endpoint, community, startOid, timeout, countProgress, walkOptions.DiagnosticProgress);
        }

        /// <summary>
        /// Walks one OID per GETNEXT request, feeding each returned OID back as the next request's
        /// starting point. The loop ends on NoSuchName, an empty variable list, a variable that
        /// ShouldStopDirectWalk rejects, or the request and item caps. On normal exit it sends a
        /// final forced count.
        /// </summary>
        private static List<Variable> ExecuteGetNextWalk(
            VersionCode version,
            IPEndPoint endpoint,
            OctetString community,
            ObjectIdentifier startOid,
            int timeout,
            IProgress<int> countProgress,
            IProgress<string> diagnosticProgress)
        {
            var variables = new List<Variable>();
            var currentOid = startOid;

            for (var requestCount = 0; requestCount < MaxDirectWalkRequests && variables.Count < MaxDirectWalkItems; requestCount++)
            {
                var request = new GetNextRequestMessage(
                    Messenger.NextRequestId,
                    version,
                    community,
                    new List<Variable>
                    {
                        new Variable(currentOid)
                    });

                ISnmpMessage response;
                try
                {
                    response = request.GetResponse(timeout, endpoint);
                }
                catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
                {
                    // A timeout before anything was collected is rethrown, so the caller sees a
                    // failed walk. After at least one item, the partial list is kept and the
                    // reason goes to the diagnostic sink.
                    if (variables.Count == 0)
                    {
                        throw;
                    }

                    var diagnosticMessage = $"GETNEXT 중단 - 부분 수집 후 타임아웃, 마지막 성공 OID: {currentOid}, 수집: {variables.Count}";
                    ReportWalkDiagnostic(diagnosticProgress, diagnosticMessage);
                    break;
                }
                catch (Exception ex) when (variables.Count > 0)
                {
                    // Because of the filter, a non-timeout exception is caught only once items
                    // exist; with zero items it propagates unchanged.
                    var diagnosticMessage = $"GETNEXT 중단 - 부분 수집 후 예외, 마지막 성공 OID: {currentOid}, 수집: {variables.Count}, 예외: {DescribeException(ex)}";
                    ReportWalkDiagnostic(diagnosticProgress, diagnosticMessage);
                    break;
                }
                ISnmpPdu pdu;
                try
                {
                    // Decoding the response into a PDU can also throw. The same rule applies: the
                    // exception propagates when nothing was collected, and the partial list is
                    // kept otherwise.
                    pdu = response.Pdu();
                }
                catch (Exception ex) when (variables.Count > 0)
                {
                    var diagnosticMessage = $"GETNEXT 중단 - PDU 해석 예외, 마지막 성공 OID: {currentOid}, 수집: {variables.Count}, 예외: {DescribeException(ex)}";
                    ReportWalkDiagnostic(diagnosticProgress, diagnosticMessage);
                    break;
                }

                // NoSuchName is how SNMPv1 agents signal that nothing follows the requested OID,
                // so it ends the walk normally rather than as an error.
                if (pdu.ErrorStatus.ToErrorCode() == ErrorCode.NoSuchName)
                {
                    break;
                }

                // Any other non-zero error status throws ErrorException however many variables
                // were gathered, so the caller gets the exception and none of the partial list.
                if (pdu.ErrorStatus.ToInt32() != 0)
                {
                    throw ErrorException.Create(
                        "error in response",
                        endpoint.Address,
                        response);
                }

                if (pdu.Variables.Count == 0)
                {
                    break;
                }

                var variable = pdu.Variables[0];
                // The new variable is checked against the root and against the OID just requested
                // before it is stored, so markers and out-of-subtree OIDs never enter the results.
                if (ShouldStopDirectWalk(startOid, currentOid, variable))
                {
                    break;
                }

                variables.Add(variable);
                // Advancing currentOid to the returned OID moves the walk forward. The
                // increasing-OID check above handles an agent that returns the same or an earlier
                // OID, which would otherwise repeat until the request cap.
                currentOid = variable.Id;

                ReportDirectWalkCount(countProgress, variables.Count);
            }

            ReportDirectWalkCount(countProgress, variables.Count, force: true);
            return variables;
        }

        /// <summary>
        /// Same shape as the GETNEXT loop, but each GETBULK asks for up to maxRepetitions
        /// successors of currentOid with zero non-repeaters, so one response can add many
        /// variables. stopWalk lets the inner loop end the outer one when a variable leaves the
        /// subtree or the item cap is hit partway through a response.
        /// </summary>
        private static List<Variable> ExecuteGetBulkWalk(
            VersionCode version,
            IPEndPoint endpoint,
            OctetString community,
            ObjectIdentifier startOid,
            int timeout,
            int maxRepetitions,
            IProgress<int> countProgress,
            IProgress<string> diagnosticProgress)
        {
            var variables = new List<Variable>();
            var currentOid = startOid;
            var stopWalk = false;

            for (var requestCount = 0;
                 requestCount < MaxDirectWalkRequests &&
                 variables.Count < MaxDirectWalkItems &&
                 !stopWalk;
                 requestCount++)
            {
                var request = new GetBulkRequestMessage(
                    Messenger.NextRequestId,
                    version,
                    community,
                    0,
                    maxRepetitions,
                    new List<Variable>
                    {
                        new Variable(currentOid)
                    });

                ISnmpMessage response;
                try
                {
                    response = request.GetResponse(timeout, endpoint);
                }
                catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
                {
                    if (variables.Count == 0)
                    {
                        throw;
                    }

                    var diagnosticMessage = $"GETBULK 중단 - 부분 수집 후 타임아웃, 마지막 성공 OID: {currentOid}, 수집: {variables.Count}";
                    ReportWalkDiagnostic(diagnosticProgress, diagnosticMessage);
                    break;
                }
                catch (Exception ex) when (variables.Count > 0)
                {
                    var diagnosticMessage = $"GETBULK 중단 - 부분 수집 후 예외, 마지막 성공 OID: {currentOid}, 수집: {variables.Count}, 예외: {DescribeException(ex)}";
                    ReportWalkDiagnostic(diagnosticProgress, diagnosticMessage);
                    break;
                }
                ISnmpPdu pdu;
                try
                {
                    pdu = response.Pdu();
                }
                catch (Exception ex) when (variables.Count > 0)
                {
                    var diagnosticMessage = $"GETBULK 중단 - PDU 해석 예외, 마지막 성공 OID: {currentOid}, 수집: {variables.Count}, 예외: {DescribeException(ex)}";
                    ReportWalkDiagnostic(diagnosticProgress, diagnosticMessage);
                    break;
                }

                if (pdu.ErrorStatus.ToErrorCode() == ErrorCode.NoSuchName)
                {
                    break;
                }

                if (pdu.ErrorStatus.ToInt32() != 0)
                {
                    throw ErrorException.Create(
                        "error in response",
                        endpoint.Address,
                        response);
                }

                if (pdu.Variables.Count == 0)
                {
                    break;
                }

                var addedAnyVariable = false;
                // Variables are checked in order against the last accepted OID, so currentOid
                // advances inside a response too. For example, under root 1.3.6.1.2.1.1, a
                // response of 1.3.6.1.2.1.1.1.0, 1.3.6.1.2.1.1.2.0, 1.3.6.1.2.1.2.1.0 keeps the
                // first two and stops on the third.
                foreach (var variable in pdu.Variables)
                {
                    if (ShouldStopDirectWalk(startOid, currentOid, variable))
                    {
                        stopWalk = true;
                        break;
                    }

                    variables.Add(variable);
                    currentOid = variable.Id;
                    addedAnyVariable = true;
                    ReportDirectWalkCount(countProgress, variables.Count);

                    // The item cap is also checked per variable, since one large response could
                    // otherwise carry the list past 100000.
                    if (variables.Count >= MaxDirectWalkItems)
                    {
                        stopWalk = true;
                        break;
                    }
                }

                if (!addedAnyVariable)
                {
                    break;
                }
            }

            ReportDirectWalkCount(countProgress, variables.Count, force: true);
            return variables;
        }

        /// <summary>
        /// Stops on any of three conditions: a marker value, an OID outside the root subtree, or an
        /// OID not greater than the one requested. The last condition catches agents that repeat or
        /// go backwards, such as answering a request for 1.3.6.1.2.1.1.5.0 with 1.3.6.1.2.1.1.5.0
        /// again.
        /// </summary>
        private static bool ShouldStopDirectWalk(
            ObjectIdentifier rootOid,
            ObjectIdentifier previousOid,
            Variable variable)
        {
            return IsTerminalSnmpData(variable.Data) ||
                   !IsWithinSubtree(rootOid, variable.Id) ||
                   variable.Id.CompareTo(previousOid) <= 0;
        }

        private static bool IsTerminalSnmpData(ISnmpData data)
        {
            return data is EndOfMibView ||
                   data is NoSuchObject ||
                   data is NoSuchInstance;
        }

        /// <summary>
        /// Numeric prefix test on the arc arrays: the candidate must be strictly longer than the
        /// root and share every root arc. With root 1.3.6.1.2.1, the OID 1.3.6.1.2.1.1.3.0 is
        /// inside, 1.3.6.1.2.1 itself is not, and 1.3.6.1.2.2.1 fails at the sixth arc.
        /// </summary>
        private static bool IsWithinSubtree(ObjectIdentifier rootOid, ObjectIdentifier candidateOid)
        {
            var rootParts = rootOid.ToNumerical();
            var candidateParts = candidateOid.ToNumerical();
            if (candidateParts.Length <= rootParts.Length)
            {
                return false;
            }

            for (var index = 0; index < rootParts.Length; index++)
            {
                if (candidateParts[index] != rootParts[index])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reports only on multiples of the interval, which is 10 below 100 and 50 from 100 on, so
        /// counts 10 through 90, then 100, 150 and 200 go out. force sends the current count
        /// regardless; the walks use it once at the end so the final total is reported.
        /// </summary>
        private static void ReportDirectWalkCount(
            IProgress<int> countProgress,
            int count,
            bool force = false)
        {
            if (countProgress == null)
            {
                return;
            }

            var progressInterval = count < 100 ? 10 : 50;
            if (force || (count > 0 && count % progressInterval == 0))
            {
                countProgress.Report(count);
            }
        }

        private static void ReportWalkDiagnostic(IProgress<string> diagnosticProgress, string message)
        {
            diagnosticProgress?.Report(message);
        }

        /// <summary>
        /// Flattens the exception chain into one line, outermost first. An exception with one inner
        /// exception becomes "OuterType: outer message -&gt; InnerType: inner message".
        /// </summary>
        private static string DescribeException(Exception ex)
        {
            var messages = new List<string>();
            var current = ex;

            while (current != null)
            {
                messages.Add($"{current.GetType().Name}: {current.Message}");
                current = current.InnerException;
            }

            return string.Join(" -> ", messages);
        }

        /// <summary>
        /// Returns a new options object instead of changing the caller's. A null argument falls
        /// back to SnmpWalkOptions.Default, an ExecutionMode outside the enum becomes Default, and
        /// BulkMaxRepetitions is clamped into the Min..Max range. DiagnosticProgress is carried
        /// over unchanged.
        /// </summary>
        private static SnmpWalkOptions NormalizeWalkOptions(SnmpWalkOptions walkOptions)
        {
            var normalized = walkOptions ?? SnmpWalkOptions.Default;
            var executionMode = Enum.IsDefined(typeof(SnmpWalkExecutionMode), normalized.ExecutionMode)
                ? normalized.ExecutionMode
                : SnmpWalkExecutionMode.Default;
            var bulkMaxRepetitions = Math.Max(
                SnmpWalkOptions.MinBulkMaxRepetitions,
                Math.Min(SnmpWalkOptions.MaxBulkMaxRepetitions, normalized.BulkMaxRepetitions));

            return new SnmpWalkOptions
            {
                ExecutionMode = executionMode,
                BulkMaxRepetitions = bulkMaxRepetitions,
                DiagnosticProgress = normalized.DiagnosticProgress
            };
        }

        /// <summary>
        /// Enterprise OID 제조사별 WALK
        /// </summary>
        public async Task<List<(string OID, string Value, string Manufacturer)>> WalkEnterpriseAsync(
            string ipAddress,
            string manufacturer,
            string community = "public",
            VersionCode version = VersionCode.V2)
        {
            // A null or empty manufacturer skips every walk and returns an empty list.
            var results = new List<(string OID, string Value, string Manufacturer)>();

            // 제조사별 Enterprise OID
            if (!string.IsNullOrEmpty(manufacturer))
            {
                // Each enterprise number is walked as its own 1.3.6.1.4.1.N subtree, one after
                // another, with WalkAsync's default timeout and options. A failed walk contributes
                // no rows because WalkAsync swallows its errors.
                var enterpriseNumbers = PrinterOidConstants.GetEnterpriseNumbers(manufacturer);
                foreach (var enterpriseNum in enterpriseNumbers)
                {
                    var enterpriseRoot = $"1.3.6.1.4.1.{enterpriseNum}";
                    var walkResults = await WalkAsync(ipAddress, community, enterpriseRoot, version);

                    foreach (var item in walkResults)
                    {
                        results.Add((item.OID, item.Value, $"Enterprise-{manufacturer}"));
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// 공통 OID + 제조사별 OID 통합 WALK
        /// </summary>
        public async Task<List<(string OID, string Value, string Type)>> WalkWithEnterpriseAsync(
            string ipAddress,
            string manufacturer = null,
            string community = "public",
            VersionCode version = VersionCode.V2)
        {
            // Standard MIB-2 rows are added first and tagged "Standard", then the enterprise rows
            // follow with their "Enterprise-" tag, so both sources stay distinguishable in one
            // list.
            var allResults = new List<(string OID, string Value, string Type)>();

            // 1. 표준 OID WALK (1.3.6.1.2.1)
            var standardResults = await WalkAsync(ipAddress, community, "1.3.6.1.2.1", version);
            foreach (var item in standardResults)
            {
                allResults.Add((item.OID, item.Value, "Standard"));
            }

            // 2. 제조사별 Enterprise OID WALK
            if (!string.IsNullOrEmpty(manufacturer))
            {
                var enterpriseResults = await WalkEnterpriseAsync(ipAddress, manufacturer, community, version);
                allResults.AddRange(enterpriseResults);
            }

            return allResults;
        }
        #endregion

        /// <summary>
        /// Only OctetString values get special formatting; every other type uses the library's
        /// ToString. An empty OctetString gives an empty ASCII string, falls through to hex, and
        /// comes out empty as well.
        /// </summary>
        private string FormatVariableValue(Variable variable)
        {
            if (variable.Data is OctetString octetString)
            {
                var raw = octetString.GetRaw();

                // 6바이트 바이너리 = MAC 주소 (XX:XX:XX:XX:XX:XX 형식); 6자 텍스트는 그대로 둔다
                if (raw.Length == 6 && raw.Any(b => b < 0x20 || b > 0x7E))
                {
                    // For example, bytes 00 1A 2B 3C 4D 5E contain 0x00, which is below 0x20, so
                    // they print as 00:1a:2b:3c:4d:5e, while six printable bytes stay text.
                    return FormatMacAddress(raw);
                }

                // 그 외는 ASCII 문자열로 시도
                var asciiStr = System.Text.Encoding.ASCII.GetString(raw).Trim('\0', ' ');
                // Encoding.ASCII turns bytes above 0x7F into '?', which is not a control
                // character, so such values still come back as text. Control bytes other than NULs
                // and spaces at either end send the value to the hex branch.
                if (!string.IsNullOrWhiteSpace(asciiStr) && !asciiStr.Any(c => char.IsControl(c)))
                {
                    return asciiStr;
                }

                // ASCII 변환 불가능하면 HEX 포맷 반환
                return BitConverter.ToString(raw).Replace('-', ':').ToLowerInvariant();
            }

            return variable.Data.ToString();
        }

        /// <summary>
        /// Renders bytes as two-digit hex joined by colons and lowercased, with no length check.
        /// With mask, the last three positions become "xx". The i &gt;= 0 guard covers inputs
        /// shorter than three bytes, so a two-byte input has both parts masked.
        /// </summary>
        public static string FormatMacAddress(byte[] macBytes, bool mask = false)
        {
            if (macBytes == null || macBytes.Length == 0)
                return string.Empty;

            // XX:XX:XX:XX:XX:XX 형식
            var macParts = macBytes.Select(b => b.ToString("X2")).ToArray();

            if (mask)
            {
                // MAC 주소 가림 처리 (마지막 3바이트만)
                for (int i = macParts.Length - 3; i < macParts.Length; i++)
                {
                    if (i >= 0 && i < macParts.Length)
                        macParts[i] = "xx";
                }
            }

            return string.Join(":", macParts).ToLowerInvariant();
        }
    }
}
