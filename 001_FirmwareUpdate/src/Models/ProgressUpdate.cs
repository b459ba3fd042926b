/*
 * Carries one progress report: Current out of Goal, a message, and whether the busy view should
 * show.
 */
using JoeScan.Tooling.Models;

namespace FirmwareUpdate.Models
{
        public class ProgressUpdate
        {
                public long Goal { get; set; }

                public long Current { get; set; }

                public bool Busy { get; set; }

                public string Message { get; set; }
        }
}
