using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using SYDATRA.ViewModels;
using SharpIpp;
using SharpIpp.Models;
using SharpIpp.Protocol.Models;

namespace SYDATRA.Services
{
    /// <summary>
    /// Service for querying IPP (Internet Printing Protocol) printer capabilities
    /// </summary>
    public class IppPrinterService
    {
        // Short per-endpoint timeout for faster discovery
        private static readonly TimeSpan IppTimeout = TimeSpan.FromSeconds(1);
        
        // IPP endpoints, tried in order
        // Prioritize TLS (ipps) but fall back to non-TLS if needed
        // Format: (port, path, useTls)
        private static readonly (int port, string path, bool useTls)[] IppEndpoints = new[]
        {
            // TLS endpoints first (more secure)
            (631, "/ipp/print", true), // Most common IPP path with TLS (tried first)
            (631, "/ipp", true), // Alternative path with TLS
            (443, "/ipp/print", true), // Port 443 with TLS
            (443, "/ipp", true), // Port 443 alternative with TLS
            // Non-TLS endpoints (fallback)
            (631, "/ipp/print", false), // Most common IPP path without TLS
            (631, "/ipp", false), // Alternative path without TLS
            (631, "/", false), // Root path (some printers use this)
            (80, "/ipp/print", false), // Port 80 without TLS
            (80, "/ipp", false), // Port 80 alternative without TLS
            (8080, "/ipp/print", false), // Port 8080 without TLS
        };


        // Reusable HttpClient instances for better performance (avoid creating new ones per request)
        // Using static instances to reuse connections across all requests
        private static readonly HttpClient _defaultHttpClient = new HttpClient();
        private static readonly HttpClient _tlsHttpClient = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true // Trust all certificates for printer discovery
        });

        /// <summary>
        /// Gets printer capabilities via IPP (Internet Printing Protocol)
        /// </summary>
        public async Task<IppPrinterCapabilities> GetPrinterCapabilitiesAsync(string printerIp, CancellationToken cancellationToken = default)
        {
            // Try each endpoint in turn
            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(3)); // 3 seconds max for all attempts
            
            try
            {
                foreach (var endpoint in IppEndpoints)
                {
                    // Stop once the overall 3 s budget is spent, even if endpoints remain untried.
                    if (cts.Token.IsCancellationRequested)
                        break;
                    
                    var result = await TryGetCapabilitiesWithTimeoutAsync(printerIp, endpoint.port, endpoint.path, cts.Token, endpoint.useTls);
                    // Only a parsed response sets IsAvailable, so a non-null result from here
                    // always counts as a real answer.
                    if (result != null && result.IsAvailable)
                    {
                        return result;
                    }
                }
                
                // No capabilities found
                return new IppPrinterCapabilities();
            }
            finally
            {
                // Disposed only after the loop, because the linked per-attempt sources depend on
                // this token while they run.
                cts.Dispose();
            }
        }

        /// <summary>
        /// Each attempt gets its own 1 s limit, linked to the caller's 3 s budget, so whichever
        /// fires first cancels it. With ten endpoints that all time out, only about three are
        /// actually tried before the budget runs out.
        /// </summary>
        private async Task<IppPrinterCapabilities?> TryGetCapabilitiesWithTimeoutAsync(string ip, int port, string path, CancellationToken cancellationToken, bool useTls)
        {
            // Every failure becomes null, so the caller's loop moves on to the next endpoint
            // instead of aborting discovery.
            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutCts.CancelAfter(IppTimeout);

                return await TryGetCapabilitiesAsync(ip, port, path, timeoutCts.Token, useTls);
            }
            catch (OperationCanceledException)
            {
                return null; // Timeout or cancellation - expected
            }
            catch (HttpRequestException)
            {
                return null; // Connection failed - expected
            }
            catch (Exception)
            {
                return null; // Other errors - ignore for discovery
            }
        }

        private async Task<IppPrinterCapabilities?> TryGetCapabilitiesAsync(string ip, int port, string path, CancellationToken cancellationToken, bool useTls)
        {
            // Use ipps:// for TLS, ipp:// for non-TLS
            string protocol = useTls ? "ipps" : "ipp";
            // printerIp is placed into the URI unchanged. A malformed host makes the Uri
            // constructor throw, and the catch below turns that into null.
            var printerUri = new Uri($"{protocol}://{ip}:{port}{path}");

            try
            {
                // Use reusable HttpClient instance for better performance (avoid creating new ones per request)
                var httpClient = useTls ? _tlsHttpClient : _defaultHttpClient;
                using var client = new SharpIppClient(httpClient);

                // Request printer attributes
                var request = new GetPrinterAttributesRequest
                {
                    PrinterUri = printerUri,
                    RequestedAttributes = new List<string>
                    {
                        "all", // Request all available attributes
                        "marker-names",
                        "marker-colors",
                        "print-color-mode-supported",
                        "color-supported",
                        "sides-supported",
                        "media-source-supported",
                        "printer-device-id",
                        "finishings-supported",
                        "output-bin-supported",
                        "printer-make-and-model",
                        "media-supported",
                        "print-quality-supported",
                        "marker-types"
                    }
                };

                // The linked token bounds the whole request, including connection setup, so a
                // silent host gives up after IppTimeout.
                var response = await client.GetPrinterAttributesAsync(request, cancellationToken);
                
                // A null response is treated like no answer, so the next endpoint is tried.
                if (response == null)
                {
                    return null;
                }
                
                // Once a response exists, this endpoint's result is returned even when no
                // attribute below is found. The flags then keep their defaults and are not merged
                // with later endpoints.
                var capabilities = new IppPrinterCapabilities
                {
                    IsAvailable = true
                };

                // Flatten IppSection list to get all attributes
                var allAttributes = response.Sections.SelectMany(s => s.Attributes).ToList();
                
                // Extract printer make and model
                capabilities.ModelName = GetAttributeValue<string>(allAttributes, "printer-make-and-model");
                
                // Check printer device ID for color/duplex indicators
                var deviceId = GetAttributeValue<string>(allAttributes, "printer-device-id");
                // The device ID is checked first. The colour checks below only OR into
                // SupportsColor, so a true found here is never cleared.
                if (!string.IsNullOrEmpty(deviceId))
                {
                    if (deviceId.Contains("COLOR", StringComparison.OrdinalIgnoreCase))
                    {
                        capabilities.SupportsColor = true;
                    }
                    if (deviceId.Contains("DUPLEX", StringComparison.OrdinalIgnoreCase))
                    {
                        capabilities.SupportsDuplex = true;
                    }
                }

                // Extract color support - check multiple indicators
                capabilities.SupportsColor |= GetAttributeValue<bool>(allAttributes, "color-supported");
                var colorModes = GetAttributeValues<string>(allAttributes, "print-color-mode-supported");
                if (colorModes.Any(m => m != null && m.Contains("color", StringComparison.OrdinalIgnoreCase)))
                {
                    capabilities.SupportsColor = true;
                }
                
                // If marker-names includes color (CMYK), it's a color printer
                var markerNames = GetAttributeValues<string>(allAttributes, "marker-names");
                if (markerNames.Any(n => n != null && (n.Contains("cyan", StringComparison.OrdinalIgnoreCase) || 
                                                       n.Contains("magenta", StringComparison.OrdinalIgnoreCase) || 
                                                       n.Contains("yellow", StringComparison.OrdinalIgnoreCase))))
                {
                    capabilities.SupportsColor = true;
                }

                // Extract duplex support
                var sidesSupported = GetAttributeValues<string>(allAttributes, "sides-supported");
                // Unlike colour, a non-empty sides-supported list overwrites the device-ID result
                // in both directions. For example, a device ID containing "DUPLEX" with
                // sides-supported of only "one-sided" ends up false.
                if (sidesSupported.Any())
                {
                    capabilities.SupportsDuplex = sidesSupported.Any(s => 
                        s != null && (s.Contains("two-sided", StringComparison.OrdinalIgnoreCase) || 
                                     s.Contains("duplex", StringComparison.OrdinalIgnoreCase)));
                }

                // Extract available trays/media sources
                var mediaSource = GetAttributeValues<string>(allAttributes, "media-source-supported");
                // Empty names are dropped, so the tray list holds only named sources. It is empty
                // when the attribute is absent.
                capabilities.SupportedTrays = mediaSource
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
                
                // Detect manual feed tray (rear, manual, bypass, MP tray, etc.)
                if (mediaSource.Any())
                {
                    // Any single matching source is enough; ordinary cassettes such as "tray-2"
                    // or a large-capacity feeder do not count.
                    capabilities.SupportsManualFeed = mediaSource.Any(s => 
                    {
                        // Exact standard names are rejected before the substring tests, so "auto"
                        // and "tray-1" never count. Something like "tray-10" is not excluded here
                        // and falls through to the substring tests.
                        if (string.IsNullOrEmpty(s)) return false;
                        var sLower = s.ToLowerInvariant();
                        // Exclude standard trays
                        if (sLower == "tray-1" || sLower == "tray1" || sLower == "auto" || sLower == "autoselect")
                            return false;
                        // Check for manual feed indicators
                        return sLower.Contains("rear") || 
                               sLower.Contains("manual") || 
                               sLower.Contains("bypass") || 
                               sLower.Contains("by-pass") || 
                               sLower.Contains("mp-tray") || 
                               sLower.Contains("mptray") || 
                               sLower.Contains("multipurpose") ||
                               sLower.Contains("top") || // Top bypass tray for HP LaserJet
                               sLower.Contains("envelope");
                    });
                }

                // Extract finishing options (stapling, hole punching, etc.)
                var finishings = GetAttributeValues<string>(allAttributes, "finishings-supported");
                var hasFinishings = finishings.Any(f => !f.Contains("none"));

                // Extract supported media sizes (A3, A4, etc.)
                var mediaSizes = GetAttributeValues<string>(allAttributes, "media-supported");
                // Sizes are kept as reported, without normalising, so callers see the printer's
                // own keywords.
                capabilities.SupportedMediaSizes = mediaSizes
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
                
                // Check for A3 and A4 support
                if (mediaSizes.Any())
                {
                    // Matching is by substring on the lowercased name. For example,
                    // "iso_a3_297x420mm" matches on both "a3" and "297x420", and
                    // "na_ledger_11x17in" matches on "ledger".
                    capabilities.SupportsA3 = mediaSizes.Any(m => 
                    {
                        if (string.IsNullOrEmpty(m)) return false;
                        var mLower = m.ToLowerInvariant();
                        return mLower.Contains("a3") || 
                               mLower.Contains("tabloid") || 
                               mLower.Contains("297x420") || 
                               mLower.Contains("ledger") ||
                               mLower.Contains("11x17");
                    });
                    // A4 and US letter are treated as the same size class. For example,
                    // "na_letter_8.5x11in" sets SupportsA4 through "letter".
                    capabilities.SupportsA4 = mediaSizes.Any(m => 
                    {
                        if (string.IsNullOrEmpty(m)) return false;
                        var mLower = m.ToLowerInvariant();
                        return mLower.Contains("a4") || 
                               mLower.Contains("letter") || 
                               mLower.Contains("210x297");
                    });
                }

                // Check print quality support (for high quality printing detection)
                var printQuality = GetAttributeValues<int>(allAttributes, "print-quality-supported");
                if (printQuality.Any())
                {
                    // High quality = quality value 5 (high)
                    capabilities.SupportsHighQuality = printQuality.Contains(5);
                }
                
                // Check marker-types for printer technology (laser vs inkjet)
                var markerTypes = GetAttributeValues<string>(allAttributes, "marker-types");
                if (markerTypes.Any())
                {
                    // Check if any marker is "ink" (inkjet)
                    if (markerTypes.Any(m => m != null && m.Contains("ink", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Ink is checked before toner, so a device reporting both types is classed
                        // as inkjet.
                        capabilities.PrinterMethod = PrinterMethodType.Inkjet;
                    }
                    // Check if any marker is "toner" (laser)
                    else if (markerTypes.Any(m => m != null && m.Contains("toner", StringComparison.OrdinalIgnoreCase)))
                    {
                        capabilities.PrinterMethod = PrinterMethodType.Laser;
                    }
                }
                
                // If marker-types not available, try to infer from printer model
                if (capabilities.PrinterMethod == PrinterMethodType.Unknown && !string.IsNullOrEmpty(deviceId))
                {
                    // Printers with "DeskJet" or "OfficeJet" in model are usually inkjet
                    if (deviceId.Contains("DESKJET", StringComparison.OrdinalIgnoreCase) || 
                        deviceId.Contains("OFFICEJET", StringComparison.OrdinalIgnoreCase))
                    {
                        // This fallback only ever sets Inkjet and never Laser. It runs only while
                        // the method is still Unknown, so a marker-types result always wins.
                        capabilities.PrinterMethod = PrinterMethodType.Inkjet;
                    }
                    // Most other printers (LaserJet, etc.) are laser, but we default to Unknown
                    // to let the user decide or rely on other methods
                }

                return capabilities;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// This uses the first attribute with the name. If the value is not already a T, strings
        /// fall back to ToString(). Any other T gives default, so a missing or odd
        /// "color-supported" reads as false.
        /// </summary>
        private T? GetAttributeValue<T>(List<IppAttribute> attributes, string name)
        {
            var attr = attributes.FirstOrDefault(a => a.Name == name);
            if (attr?.Value is T value)
                return value;
            if (attr?.Value != null && typeof(T) == typeof(string))
                return (T?)(object?)attr.Value.ToString();
            return default;
        }

        /// <summary>
        /// This collects every attribute with the name and flattens collection values into one
        /// list. Items that are not T are dropped unless T is string, in which case they are
        /// converted with ToString(). The result is never null and is empty when the attribute is
        /// absent.
        /// </summary>
        private List<T> GetAttributeValues<T>(List<IppAttribute> attributes, string name)
        {
            var result = new List<T>();
            var attrs = attributes.Where(a => a.Name == name).ToList();
            
            foreach (var attr in attrs)
            {
                if (attr?.Value != null)
                {
                    // Handle collection values
                    if (attr.Value is IEnumerable<object> enumerable)
                    {
                        foreach (var item in enumerable)
                        {
                            // A non-string T skips items of other types silently. For example,
                            // print-quality values stored as anything but int are ignored.
                            if (item is T typedItem)
                                result.Add(typedItem);
                            else if (typeof(T) == typeof(string))
                                result.Add((T)(object)item.ToString()!);
                        }
                    }
                    else
                    {
                        if (attr.Value is T typedValue)
                            result.Add(typedValue);
                        else if (typeof(T) == typeof(string))
                            result.Add((T)(object)attr.Value.ToString()!);
                    }
                }
            }
            
            return result;
        }
    }
}
