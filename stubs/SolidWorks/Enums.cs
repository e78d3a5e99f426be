// Stand-in for SolidWorks (not the real API): the swconst enumerations the add-in and a host use, with the real values.
namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocNONE = 0, swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }

    public enum swBodyType_e { swAllBodies = -1, swSolidBody = 0, swSheetBody = 1 }

    public enum swUserUnitsType_e { swLengthUnit = 0 }

    public enum swLineStyles_e { swLineCONTINUOUS = 0, swLineHIDDEN = 1, swLinePHANTOM = 2, swLineCHAIN = 3, swLineCENTER = 4 }

    public enum swFeatMgrPane_e { swFeatMgrPaneBottom = 0, swFeatMgrPaneTop = 1 }

    public enum swTreeControlItemType_e { swFeatureManagerItem_Unsupported = 0, swFeatureManagerItem_Feature = 1, swFeatureManagerItem_Component = 2 }

    /// <summary>
    /// Only the Silent option is defined here; the SolidWorks enumeration has further options such
    /// as swOpenDocOptions_ReadOnly.
    /// </summary>
    public enum swOpenDocOptions_e { swOpenDocOptions_Silent = 1 }

    public enum swFileLoadError_e { swGenericError = 1, swFileNotFoundError = 2 }

    public enum swMessageBoxResult_e { swMbHitAbort = 1, swMbHitIgnore = 2, swMbHitNo = 3, swMbHitOk = 4, swMbHitRetry = 5, swMbHitYes = 6, swMbHitCancel = 7 }

    public enum swCustomInfoGetResult_e { swCustomInfoGetResult_CachedValue = 0, swCustomInfoGetResult_ResolvedValue = 1, swCustomInfoGetResult_NotPresent = 2 }
}
