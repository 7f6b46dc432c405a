// Stand-in for the VSTO runtime (Microsoft.Office.Tools): plain types, no behaviour.
namespace Microsoft.Office.Tools
{
}
