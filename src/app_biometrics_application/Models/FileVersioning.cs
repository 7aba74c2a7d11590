/*
 * Pairs a version string with a URL; plain data without behavior.
 */
using System;

namespace app_biometrics_application.Models
{
    public class FileVersioning
    {
        public string Version { get; set; }
        public string Url { get; set; }
    }
}
