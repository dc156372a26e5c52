/*
 * Reads hardware serial numbers through WMI queries, filters each one into a usable identifier,
 * and keeps the chosen one in an IPermanentCache. The extractor table sets the order in which
 * sources are tried: baseboard, BIOS, enclosure, computer-system-product identifying number, then
 * product UUID, with a random GUID as the last resort. GetEffectiveSystemSerialNumber first checks
 * the cache under the key "serial_number". Only when the cache holds nothing viable does it walk
 * the candidates lazily, stopping at the first one AugmentSerialNumberHeuristic accepts and
 * storing it. GetAllViableSerialNumbers runs every extractor and adds the effective value, which
 * by default is worked out against a fresh in-memory cache.
 */
namespace IXRIVIA.SerialNumber
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management;
    using System.Text.RegularExpressions;

    /// <summary>
    /// pull the system serial number with multiple fallbacks
    /// </summary>
    /// <since>
    ///     v3.0.0
    /// </since>
    public static class SerialNumberFetcher
    {
        #region Constants
        /// <summary>
        /// characters which we will filter the serial number to
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        public static readonly char[] AllowableCharacters =
        {
            'a',
            'b',
            'c',
            'd',
            'e',
            'f',
            'g',
            'h',
            'i',
            'j',
            'k',
            'l',
            'm',
            'n',
            'o',
            'p',
            'q',
            'r',
            's',
            't',
            'u',
            'v',
            'w',
            'x',
            'y',
            'z',
            '0',
            '1',
            '2',
            '3',
            '4',
            '5',
            '6',
            '7',
            '8',
            '9',
            '/',
            '-',
            '_',
            '.'
        };

        /// <summary>
        /// extraction functions to query machine properties and pull back
        /// serial numbers
        /// </summary>
        /// <remarks>
        /// the order of these determines the preference order for choosing
        /// which serial number to use
        /// </remarks>
        /// <since>
        ///     v3.0.0
        /// </since>
        private static readonly KeyValuePair<string, Func<string>>[] SerialNumberExtractors =
        {
            new KeyValuePair<string, Func<string>>(key: "baseboard", value: GetBaseBoardSerialNumber),
            new KeyValuePair<string, Func<string>>(key: "bios", value: GetBiosSerialNumber),
            new KeyValuePair<string, Func<string>>(key: "enclosure", value: GetSystemEnclosureSerialNumber),
            new KeyValuePair<string, Func<string>>(key: "csproduct", value: GetComputerSystemProductSerialNumber),
            new KeyValuePair<string, Func<string>>(key: "uuid", value: GetSystemUuid)
        };
        #endregion

        #region Statics
        /// <summary>
        /// gets baseboard serial number
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <returns>baseboard serial number</returns>
        public static string GetBaseBoardSerialNumber()
        {
            // The same pattern is used by all five WMI readers: query one column, then return the
            // first property of the first result object that has any property. Disposal comes from
            // the nested using blocks, so returning from deep inside still disposes the searcher,
            // the collection and the current object.
            using (var searcher = new ManagementObjectSearcher(queryString: "SELECT SerialNumber FROM Win32_BaseBoard"))
            {
                using (ManagementObjectCollection searcherResults = searcher.Get())
                {
                    // Cast turns the non-generic collection into a typed sequence. If an object
                    // has no properties, the inner loop ends and the next object is tried.
                    foreach (ManagementObject managementObject in searcherResults.Cast<ManagementObject>())
                    {
                        using (managementObject)
                        {
                            foreach (PropertyData property in managementObject.Properties)
                            {
                                // The method returns on the first property it finds. The "as" cast
                                // turns a value that is absent or not a string into null, which
                                // the heuristic then rejects.
                                return property.Value as string;
                            }
                        }
                    }
                    // This point is reached only when the query produced no object with a
                    // property. Failures of the query itself are not caught here: they propagate
                    // to the caller, whose own try blocks handle them.
                    return null;
                }
            }
        }

        /// <summary>
        /// gets bios serial number
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <returns>bios serial number</returns>
        public static string GetBiosSerialNumber()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(queryString: "SELECT SerialNumber FROM Win32_BIOS"))
            {
                using (ManagementObjectCollection searcherResults = searcher.Get())
                {
                    foreach (ManagementObject managementObject in searcherResults.Cast<ManagementObject>())
                    {
                        using (managementObject)
                        {
                            foreach (PropertyData property in managementObject.Properties)
                            {
                                return property.Value as string;
                            }
                        }
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// gets system enclosure serial number
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <returns>system enclosure serial number</returns>
        public static string GetSystemEnclosureSerialNumber()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(queryString: "SELECT SerialNumber FROM Win32_SystemEnclosure"))
            {
                using (ManagementObjectCollection searcherResults = searcher.Get())
                {
                    foreach (ManagementObject managementObject in searcherResults.Cast<ManagementObject>())
                    {
                        using (managementObject)
                        {
                            foreach (PropertyData property in managementObject.Properties)
                            {
                                return property.Value as string;
                            }
                        }
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// gets computer system product serial number
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <returns>computer system product serial number</returns>
        public static string GetComputerSystemProductSerialNumber()
        {
            // This queries the same WMI class as GetSystemUuid, but reads the identifying number
            // column instead of the UUID.
            using (ManagementObjectSearcher searcher =
                new ManagementObjectSearcher(queryString: "SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct")
            )
            {
                using (ManagementObjectCollection searcherResults = searcher.Get())
                {
                    foreach (ManagementObject managementObject in searcherResults.Cast<ManagementObject>())
                    {
                        using (managementObject)
                        {
                            foreach (PropertyData property in managementObject.Properties)
                            {
                                return property.Value as string;
                            }
                        }
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// gets system uuid
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <returns>system uuid</returns>
        public static string GetSystemUuid()
        {
            using (ManagementObjectSearcher searcher =
                new ManagementObjectSearcher(queryString: "SELECT uuid FROM Win32_ComputerSystemProduct")
            )
            {
                using (ManagementObjectCollection searcherResults = searcher.Get())
                {
                    foreach (ManagementObject managementObject in searcherResults.Cast<ManagementObject>())
                    {
                        using (managementObject)
                        {
                            foreach (PropertyData property in managementObject.Properties)
                            {
                                return property.Value as string;
                            }
                        }
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// creates a UUID
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <returns>a uuid</returns>
        public static string CreateUuid()
        {
            // The default GUID format is 36 lowercase hex digits and hyphens, so it passes the
            // character filter unchanged. A new value is produced on every call, so it is stable
            // only once it has been cached.
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// get all candidate serial numbers
        /// </summary>
        /// <returns>all candidate system serial numbers</returns>
        public static IEnumerable<string> GetCandidateSystemSerialNumbers()
        {
            // This is an iterator, so each extractor runs only when the consumer asks for the next
            // item. GetEffectiveSystemSerialNumber stops at the first viable candidate, so later
            // WMI queries are then never executed.
            foreach (var extractor in SerialNumberExtractors)
            {
                string candidate;
                try
                {
                    candidate = extractor.Value.Invoke();
                }
                catch
                {
                    // A query that throws yields no candidate, so the later sources are still tried.
                    candidate = null;
                }
                // A failed query still yields an item (null) rather than being skipped. Positions
                // in the sequence therefore stay aligned with the extractor table, and the
                // heuristic maps the null away.
                yield return candidate;
            }
            // The GUID fallback comes after all hardware sources. It sits outside any try block,
            // so an exception from it would propagate.
            yield return CreateUuid();
        }

        /// <summary>
        /// check if a serial number is viable, and coerce and munge it to fit if it is
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <param name="candidate">candidate serial number</param>
        /// <returns>fitted candidate</returns>
        public static string AugmentSerialNumberHeuristic(string candidate)
        {
            if (candidate == null)
            {
                return null;
            }
            // Each character is kept only if its lowercase form is in AllowableCharacters, but the
            // kept character retains its original case. For example, " SN: 12-AB " becomes
            // "SN12-AB": spaces and the colon are dropped. Letters whose lowercase is not plain a
            // to z, such as accented ones, are removed.
            candidate = string.Join(separator: "", values: candidate
                .ToCharArray()
                .Where(c => AllowableCharacters.Contains(value: char.ToLower(c: c)))
            );
            // When nothing survives the filter, for example a value made only of spaces, there is
            // no candidate.
            if (string.IsNullOrEmpty(value: candidate))
            {
                return null;
            }
            string candidateAsLower = candidate.ToLower();
            if (string.IsNullOrEmpty(value: candidateAsLower))
            {
                return null;
            }
            // Values shorter than four characters are treated as too weak to identify a machine.
            // For example, "A1" is rejected and "AB12" passes this step.
            if (candidateAsLower.Length < 4)
            {
                return null;
            }
            // The check is an exact, case-insensitive comparison against known non-unique values,
            // made on the filtered and lowercased form. So "To Be Filled By O.E.M." filters to
            // "ToBeFilledByO.E.M.", lowers to "tobefilledbyo.e.m.", and is rejected.
            if (new[]
                {
                    "defaultstring",
                    "default_string",
                    "hj007",
                    "tobefilledbyo.e.m.",
                    "tobefilledbyo.e.m",
                    "1234567890",
                    "03000200-0400-0500-0006-000700080009",
                    "abcdef0123456789",
                    "fefefefe-fefe-fefe-fefe-fefefefefefe",
                    "ffffffff-ffff-ffff-ffff-ffffffffffff",
                    "mb-1234567890",
                    "jh007",
                    "spcg51500012",
                    "0123456789abcdef",
                    "2614-1845-7105-6979-3628-4081-59",
                    "f09b2aaa-5a6b-48dd-b062-1cc8f3f2c018",
                    "142el102",
                    "5446-6087-6479-2635-0137-6600-97",
                    "7d860a05-84cb-47bd-b659-35f1da7fd20a",
                    "bg322s22090677",
                    "ae1621ff-cc13-ed11-8087-020017000b7b",
                    "91.de701.0xxx",
                    "ayq9402223msa07",
                    "fa822b3b-12ee-ed11-a330-bbc15146dbf5",
                    "baseboardserialnumber",
                    "none",
                    "systemserialnumber"
                }.Contains(value: candidateAsLower)
            )
            {
                return null;
            }
            // The anchored pattern matches only the whole string "4066", not values that merely
            // contain it.
            if (new[]
                {
                    new Regex(pattern: "^4066$")
                }.Any(regex => regex.IsMatch(input: candidateAsLower))
            )
            {
                return null;
            }
            // This rejects strings made of one repeated character, such as "00000000" or "----".
            // By this point the length is at least four, so the length test here always holds.
            if (candidateAsLower.Length > 1 && candidateAsLower.All(ch => ch == candidateAsLower[0]))
            {
                return null;
            }
            // The filtered value is returned in its original case. The lowercase copy is used only
            // for the checks above.
            return candidate;
        }

        /// <summary>
        /// gets the stored system serial, or extracts and serializes and returns it
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
        /// <param name="permanentCache">where you want to store your data</param>
        /// <returns>the effective system serial number</returns>
        /// <exception cref="Exception">Thrown when the serial number cannot be found anywhere</exception>
        public static string GetEffectiveSystemSerialNumber(IPermanentCache permanentCache = null)
        {
#pragma warning disable IXRIVIA3004 // Nondeterministic API from System.Linq.Enumerable.FirstOrDefault
            string ret = null;
#pragma warning restore IXRIVIA3004 // Nondeterministic API from System.Linq.Enumerable.FirstOrDefault
            // With no cache given, the value is stored under the all-users documents folder. That
            // store reads and writes a "serial_number.key" file there.
            IPermanentCache cache = permanentCache ?? new PublicDocumentsPermanentCache();
            try
            {
                // A cached value goes through the heuristic again, so a stored value that is
                // empty, unreadable or now rejected counts as missing. A failure in GetItem leaves
                // ret null in the same way, and detection is redone.
                ret = AugmentSerialNumberHeuristic(candidate: cache.GetItem(name: "serial_number"));
            }
            catch
            {
                // eat it...
            }
            if (ret == null)
            {
                // Each candidate is filtered in source order, and the first non-empty result wins.
                // Thanks to lazy evaluation, a viable baseboard serial means the BIOS and later
                // queries never run.
                ret = GetCandidateSystemSerialNumbers()
                    .Select(AugmentSerialNumberHeuristic)
                    .Where(serial => !string.IsNullOrEmpty(value: serial))
                    .FirstOrDefault();
                if (ret != null)
                {
                    try
                    {
                        // A failed write is ignored and the value is still returned. The next call
                        // then detects again, which gives a different result if the random GUID
                        // fallback was the one used.
                        cache.SetItem(name: "serial_number", value: ret);
                    }
                    catch
                    {
                        // eat it...
                    }
                }
                else
                {
                    // This is reached only when every hardware source and the GUID fallback were
                    // rejected.
                    throw new Exception(message: "failed to acquire a valid serial number");
                }
            }
            return ret;
        }

        /// <summary>
        /// shows all viable serial numbers as well as the current effective serial number
        /// </summary>
        /// <since>
        ///     v3.0.0
        /// </since>
#pragma warning disable IXRIVIA3019 // API with inexact restricted output accessed from true source: System.Collections.Generic.Dictionary<System.String,System.String>
        /// <returns>all viable serial numbers</returns>
#pragma warning restore IXRIVIA3019 // API with inexact restricted output accessed from true source: System.Collections.Generic.Dictionary<System.String,System.String>
#pragma warning disable IXRIVIA3019 // API with inexact restricted output accessed from true source: System.String
        public static IDictionary<string, string> GetAllViableSerialNumbers(IPermanentCache permanentCache = null)
#pragma warning restore IXRIVIA3019 // API with inexact restricted output accessed from true source: System.String
        {
            // Keys are the extractor names plus "effective", all distinct, so the Add calls cannot
            // collide.
            IDictionary<string, string> ret = new Dictionary<string, string>();
            foreach (var extractor in SerialNumberExtractors)
            {
                // Queries every extractor, unlike the effective lookup, which stops at the first
                // success; one whose query throws is left out.
                string candidate = null;
                try
                {
                    // Each extractor's raw value goes through the same heuristic used for the
                    // effective lookup, so only values that could win are listed.
                    candidate = AugmentSerialNumberHeuristic(candidate: extractor.Value.Invoke());
                }
                catch
                {
                    // eat it...
                }
                // Sources that threw or were rejected are left out of the result, not shown as
                // null entries.
                if (candidate != null)
                {
                    ret.Add(key: extractor.Key, value: candidate);
                }
            }
            // The fallback cache is new and empty, so without a given cache the effective value
            // comes from fresh detection and the on-disk store is neither read nor written. If no
            // candidate is viable, the exception from GetEffectiveSystemSerialNumber propagates
            // out of this method.
            ret.Add(key: "effective", value: GetEffectiveSystemSerialNumber(
                permanentCache: permanentCache ?? new MemoryPermanentCache())
            );
            return ret;
        }
        #endregion
    }
}
