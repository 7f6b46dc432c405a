// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): plain types, no behaviour.
namespace Microsoft.Office.Interop.Outlook
{
}
