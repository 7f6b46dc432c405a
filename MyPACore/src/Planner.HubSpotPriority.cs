/*
 * Declares a task priority enum nested in Planner that Json.NET serializes by member name.
 */
using Newtonsoft.Json;
using Microsoft.Office.Interop.Outlook;
using System.Runtime.CompilerServices;
using System.Net.Http;

namespace MyPA
{
    public partial class Planner
    {
        /// <summary>
        /// StringEnumConverter writes "High" rather than its number 3, and parses names back.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public enum HubSpotTaskPriority { None, Low, Medium, High}
    }
}
