/*
 * Holds process-wide on/off switches for four features, each with a fixed port. The switches start
 * with built-in defaults and can be replaced by build flags or by partial overrides. The enabled
 * set is reported as a summary string and inside a single-line JSON health check.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SelsaRo
{
    public static class PayIngFeatures
    {
        /// <summary>
        /// Defaults in effect until ApplyBuildDefaults or Configure runs.
        /// </summary>
        public static bool EnableSybeno { get; private set; } = true;
        public static bool EnableVerifone { get; private set; } = false;
        public static bool EnablePrinters { get; private set; } = false;
        public static bool EnableScale { get; private set; } = false;

        /// <summary>
        /// These ports appear in the summary and health output.
        /// </summary>
        public const int SybenoPort = 8099;
        public const int VerifonePort = 8089;
        public const int PrintersPort = 8100;
        public const int ScalePort = 8101;

        public static bool AnyEnabled => EnableSybeno || EnableVerifone || EnablePrinters || EnableScale;

        /// <summary>
        /// Overwrites all four switches with the build flags, replacing anything Configure set
        /// earlier.
        /// </summary>
        public static void ApplyBuildDefaults()
        {
            EnableSybeno = PayIngFeaturesBuild.Sybeno;
            EnableVerifone = PayIngFeaturesBuild.Verifone;
            EnablePrinters = PayIngFeaturesBuild.Printers;
            EnableScale = PayIngFeaturesBuild.Scale;
        }

        /// <summary>
        /// Only switches given a value change; null leaves the current setting.
        /// </summary>
        public static void Configure(bool? sybeno = null, bool? verifone = null, bool? printers = null, bool? scale = null)
        {
            if (sybeno.HasValue)
                EnableSybeno = sybeno.Value;

            if (verifone.HasValue)
                EnableVerifone = verifone.Value;

            if (printers.HasValue)
                EnablePrinters = printers.Value;

            if (scale.HasValue)
                EnableScale = scale.Value;
        }

        /// <summary>
        /// Lists enabled features as name:port, for example "Sybeno:8099"; gives an empty string
        /// when none are on.
        /// </summary>
        public static string GetEnabledSummary()
        {
            List<string> parts = new List<string>();

            if (EnableSybeno)
                parts.Add("Sybeno:" + SybenoPort);

            if (EnableVerifone)
                parts.Add("Verifone:" + VerifonePort);

            if (EnablePrinters)
                parts.Add("Printers:" + PrintersPort);

            if (EnableScale)
                parts.Add("Scale:" + ScalePort);

            // Enabled entries are joined with ", ", for example "Verifone:8089, Printers:8100".
            return string.Join(", ", parts);
        }

        /// <summary>
        /// Serializes an anonymous object, so the JSON keys are status, service, port and
        /// enabledFeatures.
        /// </summary>
        public static string HealthCheckJson(string serviceName, int port)
        {
            var response = new
            {
                status = serviceName + " is running " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                service = serviceName,
                port,
                enabledFeatures = GetEnabledSummary()
            };

            string result = JsonSerializer.Serialize(response);
            // Removes any line breaks so the response is a single line.
            return result.Replace("\r\n", "").Replace("\n", "");
        }
    }
}
