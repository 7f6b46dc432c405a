/*
 * Gives the Outlook planning gateway a private three-way choice between received mail, sent mail
 * or both.
 */
using Microsoft.Office.Interop.Outlook;
using MyPA.Contacts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace MyPA.Planning
{
    public sealed partial class OutlookPlanningGateway : IBlockCommitTarget
    {
        /// <summary>
        /// Not a flags enum: Both is 2, while Received (0) combined with Sent (1) gives 1.
        /// </summary>
        private enum FolderMail { Received, Sent, Both }
    }
}
