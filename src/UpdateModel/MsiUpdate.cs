/*
 * Turns the installer's exit code into an update result once execution has completed, then runs
 * the executable update's post-install step, which handles folder deletion.
 */
using System;
using Torlalor.UpdateManager.Utilities;

namespace Torlalor.UpdateManager.UpdateModel
{
    [Serializable]
    public class MsiUpdate : ExecutableUpdate
    {
        public MsiUpdate()
        {
        }

        public MsiUpdate(Update template)
            : base(template)
        {
        }

        public MsiUpdate(ExecutableUpdate template)
            : base(template)
        {
        }

        /// <summary>
        /// Once execution has completed, set the Update result to "Success" if the msi returned zero, otherwise to the returned code
        /// </summary>
        public override void OnInstalled()
        {
            if (UpdateResult.ExecutionCompleted == this.UpdateResult)
            {
                // Only for the RStabilizerTrim product ID, exit code 3010 is reset to zero, so it
                // ends as Success.
                if ((ProductId == UpdateManagerConstants.RStabilizerTrimProductID) &&
                    (ReturnCode == 3010))
                {
                    ReturnCode = 0;
                }

                if (ReturnCode == 0)
                {
                    this.UpdateResult = UpdateResult.Success;
                }
                else
                {
                    // Any other code is cast directly, e.g. 5 becomes (UpdateResult)5.
                    this.UpdateResult = (UpdateResult)ReturnCode;
                }
            }
            base.OnInstalled();
        }
    }
}
