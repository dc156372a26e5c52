/*
 * Operating system editions as uint codes, so a raw unsigned value casts straight in; the
 * numbering has gaps, and a code without a member still casts but has no name.
 */
namespace IXRIVIA.DeviceInfo
{
    // See http://technet.microsoft.com/en-us/library/ee272569.aspx.
    internal enum OperatingSystemSku : uint
    {
        /// <summary>
        /// Zero is the enum's default, so an unassigned field reads as Unknown.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Codes 1 through 56 run without gaps, one member each.
        /// </summary>
        Ultimate = 1,
        HomeBasic = 2,
        HomePremium = 3,
        Enterprise = 4,
        HomeBasicN = 5,
        Business = 6,
        ServerStandard = 7,
        ServerDatacenterFull = 8,
        WindowsSmallBusinessServer = 9,
        ServerEnterpriseFull = 10,
        Starter = 11,
        ServerDatacenterCore = 12,
        ServerStandardCore = 13,
        ServerEnterpriseCore = 14,
        ServerEnterpriseforItaniumBasedSystems = 15,
        BusinessN = 16,
        WebServerFull = 17,
        HPCEdition = 18,
        WindowsStorageServer2008R2Essentials = 19,
        StorageServerExpress = 20,
        StorageServerStandard = 21,
        StorageServerWorkgroup = 22,
        StorageServerEnterprise = 23,
        WindowsServer2008ForWindowsEssentialServerSolutions = 24,
        SmallBusinessServerPremium = 25,
        HomePremiumN = 26,
        EnterpriseN = 27,
        UltimateN = 28,
        WebServerCore = 29,
        WindowsEssentialBusinessServerManagementServer = 30,
        WindowsEssentialBusinessServerSecurityServer = 31,
        WindowsEssentialBusinessServerMessagingServer = 32,
        ServerFoundation = 33,
        WindowsHomeServer2011 = 34,
        WindowsServer2008WithoutHyperVForWindowsEssentialServerSolutions = 35,
        ServerStandardWithoutHyperV = 36,
        ServerDatacenterWithoutHyperVFull = 37,
        ServerEnterpriseWithoutHyperVFull = 38,
        ServerDatacenterWithoutHyperVCore = 39,
        ServerStandardWithoutHyperVCore = 40,
        ServerEnterpriseWithoutHyperVCore = 41,
        MicrosoftHyperVServer = 42,
        StorageServerExpressCore = 43,
        StorageServerStandardCore = 44,
        StorageServerWorkgroupCore = 45,
        StorageServerEnterpriseCore = 46,
        StarterN = 47,
        Professional = 48,
        ProfessionalN = 49,
        WindowsSmallBusinessServer2011Essentials = 50,
        ServerForSBSolutions = 51,
        ServerSolutionsPremium = 52,
        ServerSolutionsPremiumCore = 53,
        ServerForSBSolutionsEM = 54,
        ServerForSBSolutionsEM2 = 55,
        WindowsMultiPointServer = 56,
        /// <summary>
        /// Codes 57 and 58 are skipped; casting either gives an unnamed value whose ToString is
        /// just the digits, and Enum.IsDefined returns false for it.
        /// </summary>
        WindowsEssentialServerSolutionManagement = 59,
        WindowsEssentialServerSolutionAdditional = 60,
        WindowsEssentialServerSolutionManagementSVC = 61,
        WindowsEssentialServerSolutionAdditionalSVC = 62,
        SmallBusinessServerPremiumCore = 63,
        ServerHyperCoreV = 64,
        /// <summary>
        /// Code 65 has no member between these two.
        /// </summary>
        StarterE = 66,
        HomeBasicE = 67,
        HomePremiumE = 68,
        ProfessionalE = 69,
        EnterpriseE = 70,
        UltimateE = 71,
        ServerEnterpriseEvaluation = 72,
        /// <summary>
        /// Codes 73 to 75 are skipped.
        /// </summary>
        WindowsMultiPointServerStandardFull = 76,
        WindowsMultiPointServerPremiumFull = 77,
        /// <summary>
        /// Code 78 is skipped.
        /// </summary>
        ServerStandardEvaluation = 79,
        ServerDatacenterEvaluation = 80,
        /// <summary>
        /// Codes 81 to 83 are skipped.
        /// </summary>
        EnterpriseNEvaluation = 84,
        /// <summary>
        /// Codes 85 to 94 have no member here.
        /// </summary>
        StorageServerWorkgroupEvaluation = 95,
        StorageServerStandardEvaluation = 96,
        /// <summary>
        /// Code 97 is skipped.
        /// </summary>
        Windows8N = 98,
        Windows8China = 99,
        Windows8SingleLanguage = 100,
        Windows8 = 101,
        /// <summary>
        /// Code 102 is skipped, and this is the highest named code; any larger value casts without
        /// a name.
        /// </summary>
        ProfessionalWithMediaCenter = 103,
    }
}
