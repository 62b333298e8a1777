using Rendario.Applications.Perseus.Plugin.SEM.MEA.Jobs;
using Plugin.SEM.Model.Project;
using Rendario.Common.Metadata;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Plugin.SEM.Interfaces;
using System;
using System.IO;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// Every import raises NavCamImportBegin and then, even on failure, NavCamImportEnd.
    /// </summary>
    public class SemNavCamManager
    {
        private readonly IImageDataService imageDataService;
        private IJobDirector jobDirector;
        private readonly IDialogService dialogService;
        private readonly string navCamDisplayName;
        private readonly ISemMicroscopeManager microscopeManager;

        #region Initializers

        public SemNavCamManager(
            IImageDataService imageDataService,
            IJobDirector jobDirector,
            IDialogService dialogService,
            ISemMicroscopeManager microscopeManager)
        {
            this.imageDataService = imageDataService;
            this.jobDirector = jobDirector;
            this.dialogService = dialogService;
            this.microscopeManager = microscopeManager;
            // The display name is fixed at construction, so a later change of microscope model is
            // not reflected in imported image names.
            this.navCamDisplayName = this.microscopeManager.MicroscopeModel + " NavCam";
        }
        #endregion

        #region Public NavCam Methods

        /// <summary>
        /// Initiates an asynchronous capture of a Navigation Camera.
        /// </summary>
        ///
        /// <param name="quadIndex">
        /// Zero-based index of the quad.
        /// </param>
        public void GrabNavCamImageAsync(int quadIndex)
        {
            NavcamJobParameters navcamJobParameters = new NavcamJobParameters();
            navcamJobParameters.Quad = quadIndex;
            // Preempting queues the capture ahead of other jobs; the method returns without
            // waiting for the image.
            this.jobDirector.PreemptJob(navcamJobParameters);
        }

        /// <summary>
        /// This method adds the latest navigation camera image to the current project. The image is
        /// read from the delivery folder on the microscope.
        /// </summary>
        ///
        /// <param name="index">
        /// Zero-based index of the quad.
        /// </param>
        public void ImportNavCamImageFromQuad(int index)
        {
            string navCamImagePath = null;

            try
            {
                // Notify users that we've started a long-running import.
                this.OnNavCamImportBegin();

                // The image is disposed when the block exits, including on the exception thrown
                // for a null image.
                using (AdornedImage image = this.microscopeManager.Imaging.CopyImageFromXTUI(BeamType.Navigation, index))
                {
                    if (image != null)
                    {
                        // The delivery folder is a part of the microscope, which the user is also
                        // interacting with. We need to copy it to a new location which the user won't
                        // modify. We use a random file name.
                        navCamImagePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".tif");

                        // Just in case a file with this name already exists by random chance.
                        File.Delete(navCamImagePath);
                        // Saved as a TIFF, matching the ".tif" extension given to the temporary
                        // name.
                        AdornedImageIO.Save(navCamImagePath, image);

                        this.imageDataService.AddNavigationImageToProject(navCamImagePath, this.navCamDisplayName);
                    }
                    else
                    {
                        // Thrown inside the try, so the end event still fires and the exception
                        // reaches the caller.
                        throw new NoNavCamImageAvailableException();
                    }
                }
            }
            finally
            {
                // Null when no image was returned or the failure came before the copy was named,
                // so there is nothing to delete.
                if (navCamImagePath != null)
                {
                    // Runs after AddNavigationImageToProject has returned or thrown, so the
                    // temporary copy never outlives the call; the project must not depend on this
                    // path afterwards.
                    File.Delete(navCamImagePath);
                }

                // Raised last, after cleanup, on success and on every exception, so listeners
                // always see a matching end for each begin.
                this.OnNavCamImportEnd();
            }
        }

        #endregion

        #region NavCam Events

        /// <summary>
        /// Occurs when a NavCam import starts.
        /// </summary>
        public event EventHandler NavCamImportBegin;

        /// <summary>
        /// Raises the NavCamImportBegin event.
        /// </summary>
        private void OnNavCamImportBegin()
        {
            // Copying the delegate through the null-conditional call avoids a race with listeners
            // unsubscribing.
            this.NavCamImportBegin?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Occurs when a NavCam import ends, including cases of failure.
        /// </summary>
        public event EventHandler NavCamImportEnd;

        /// <summary>
        /// Raises the NavCamImportEnd event.
        /// </summary>
        private void OnNavCamImportEnd()
        {
            this.NavCamImportEnd?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region PPL Persistence Actions

        /// <summary>
        /// Imports the specified NavCamImage and adds it to the current project.
        /// </summary>
        ///
        /// <param name="filename">
        /// Full pathname of the Tiff file.
        /// </param>
        public void ImportNavCamImage(string filename)
        {
            try
            {
                this.OnNavCamImportBegin();
                this.imageDataService.AddNavigationImageToProject(filename, this.navCamDisplayName);
            }
            finally
            {
                // The caller's file is deleted whether or not the import succeeded, so callers
                // must pass a file they no longer need.
                File.Delete(filename);
                this.OnNavCamImportEnd();
            }
        }

        #endregion
    }

    #region Exceptions

    public class NoNavCamImageAvailableException : Exception
    {
        public NoNavCamImageAvailableException()
        {
        }
    }
    #endregion
}
