/*
 * Reads single integer values from a device with SNMP v1 GETs on port 161, running the blocking
 * call on the thread pool and turning every failure into null. The connection test is built on
 * that read, using one system-group integer and a short timeout. TonerLevels is a plain holder for
 * four optional colour levels.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace AlroDor.Core.Services
{
    public class SnmpTonerReader
    {
        private const int DefaultTimeout = 3000;
        private const int DefaultPort = 161;
        private const string DefaultCommunity = "public";

        /// <summary>
        /// 단일 OID에서 정수 값을 읽어옴
        /// </summary>
        public async Task<int?> ReadIntValueAsync(string ipAddress, string oid, string community = DefaultCommunity, int timeout = DefaultTimeout)
        {
            // The outer catch covers setup, so input such as an address that isn't an IP literal
            // returns null instead of throwing.
            try
            {
                var endpoint = new IPEndPoint(IPAddress.Parse(ipAddress), DefaultPort);
                var communityString = new OctetString(community);
                var objectId = new ObjectIdentifier(oid);

                // Messenger.Get blocks, so it runs on a pool thread. The inner catch turns any
                // exception from the GET into null as well.
                return await Task.Run<int?>(() =>
                {
                    try
                    {
                        var result = Messenger.Get(
                            VersionCode.V1,
                            endpoint,
                            communityString,
                            new List<Variable> { new Variable(objectId) },
                            timeout);

                        // Only the four integer-like SNMP types are converted. An empty response,
                        // null Data or any other data type gives null.
                        if (result.Count > 0 && result[0].Data != null)
                        {
                            var data = result[0].Data;
                            if (data is Integer32 intValue)
                                return intValue.ToInt32();
                            if (data is Counter32 countValue)
                                return (int)countValue.ToUInt32();
                            if (data is Gauge32 gaugeValue)
                                return (int)gaugeValue.ToUInt32();
                            if (data is Counter64 counter64)
                                return (int)counter64.ToUInt64();
                        }
                        return null;
                    }
                    catch
                    {
                        return null;
                    }
                });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// SNMP 연결 테스트
        /// </summary>
        public async Task<bool> TestConnectionAsync(string ipAddress, string community = DefaultCommunity)
        {
            // Uses a 1000 ms timeout instead of the 3000 ms default, and any null read counts as
            // no connection.
            try
            {
                // sysServices (an INTEGER of the system group) reads back only when the device answers
                return await ReadIntValueAsync(ipAddress, "1.3.6.1.2.1.1.7.0", community, 1000) != null;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// 잉크 레벨 데이터 클래스
    /// </summary>
    public class TonerLevels
    {
        public int? Black { get; set; }
        public int? Cyan { get; set; }
        public int? Magenta { get; set; }
        public int? Yellow { get; set; }

        /// <summary>
        /// True when at least one colour has a value, including a reported level of 0.
        /// </summary>
        public bool HasAnyLevel => Black.HasValue || Cyan.HasValue || Magenta.HasValue || Yellow.HasValue;
    }
}
