/*
 * Defines numeric status codes and their messages. Each code in ResponseCodes has a text constant
 * of the same name in ResponseCodesText.
 */
using System.Linq;

namespace SelsaRo
{
    class ResponseCodes
    {
        public const int NoReqData = 991;
        public const int InvalidData = 992;
        public const int TerminalConnFail = 993;
        /// <summary>
        /// This code is 95, outside the 991-996 range used by the other codes.
        /// </summary>
        public const int TerminalNotAvailable = 95;
		public const int NoTerminalResponse = 994;
		public const int OriginNotAuthorized = 995;
		public const int FeatureDisabled = 996;
	}

    class ResponseCodesText
    {
        public const string NoReqData = "No request data received";
        public const string InvalidData = "Invalid request data format";
        public const string TerminalConnFail = "Terminal connection failed";
        public const string TerminalNotAvailable = "Terminal not available";
		public const string NoTerminalResponse = "No response from terminal";
		public const string OriginNotAuthorized = "Origin of request is not authorized";
		public const string FeatureDisabled = "Feature is disabled in this Pay-Ing build";
	}
}
