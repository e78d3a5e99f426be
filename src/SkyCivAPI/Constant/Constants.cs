namespace SkyCivAPI.Constant.Constant
{
    public static class ApiConstant
    {
        /// <summary>The SkyCiv API address.</summary>
        public const string ApiUrl = "https://api.skyciv.com:8085/v3";
    }
}

namespace SkyCivAPI.Constant.APIConstants
{
    public static class Enums
    {
        /// <summary>
        /// Lowercase members: ToString and case-sensitive Enum.Parse use exactly these spellings.
        /// </summary>
        public enum MaterialClass
        {
            steel,
            aluminium,
            concrete,
            timber
        }
    }
}
