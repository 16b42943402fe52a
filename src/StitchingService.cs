/*
 * Connects plugin tile layers to the current project's stitching work. Whoever subscribes to this
 * service's two request events supplies the actual readiness test and the stitch itself.
 * InitiateStitching checks the license, then calls IsReadyToStitch, which checks the license again
 * and raises IsReadyToStitchRequest; only then does it raise InitiateStitchingRequest, each step
 * mapping the plugin layer to the project layer by its Guid. GetOffset reads tile positions from
 * the stitch store under that store's lock to derive a row angle. The license manager is fetched
 * lazily from the service container and kept in a field.
 */
using System;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Views.Interfaces;
using Rendario.Applications.SAL.SharedDataTypes;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Types;
using ProjectTileLayer = Rendario.Applications.Perseus.Project.TileLayer;
using InterfaceTileLayer = Rendario.Applications.Perseus.Plugin.Interfaces.ITileLayer;
using System.Diagnostics.Contracts;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class StitchingService : IStitchingService
    {
        private IPerseusApplication application;
        /// <summary>
        /// Filled on first use by the LicenseManager property, not by the constructor.
        /// </summary>
        private ILicenseManager licenseManager;
        
        public StitchingService(IPerseusApplication application)
        {
            this.application = application;
        }

        public void Initialize()
        {
        }

        public ILicenseManager LicenseManager
        {
            get
            {
                // A null result is not cached, so a later call asks the service container again.
                if (licenseManager == null)
                {
                    licenseManager = application.ServiceContainer.GetService<ILicenseManager>();
                }
                return licenseManager;
            }
        }

        /// <summary>
        /// Return the alignment angle for Row 0 of this tile layer.
        /// </summary>
        /// <remarks> Returning the angle for the image tile at (row0,col0) alone
        /// could potentially throw off the calculated rotation</remarks>
        public Angle GetOffset(ITileLayer tileLayer)
        {
            // The as cast yields null when the found layer is not a project TileLayer, and that
            // null is passed on to the stitch manager as is.
            ProjectTileLayer layer = application.ProjectManager.CurrentProject.FindLayer(tileLayer.Guid) as ProjectTileLayer;
            var tileStore = application.StitchManager.GetStitchingDataStore(layer, application.ProjectManager.CurrentProject.FileSystemLocation, true);
            System.Drawing.PointF lastTilePosition;
            // The position is read under the store's own lock, so a writer holding the same
            // SyncObject cannot change the tile set mid-read.
            lock (tileStore.SyncObject)
            {
                // Index Columns - 1 is the last tile of row 0, so the layer needs at least one
                // column; with three columns this reads Tiles[0, 2].
                lastTilePosition = tileStore.TileSet.Tiles[0, (int)tileLayer.Columns - 1].Position;
            }

            // Direction of row 0 taken as the angle, negated; for example a last tile at (1000, 10)
            // gives about -0.01 radians. A last tile at the origin, as with one column, gives zero.
            return Angle.FromRadians(-Math.Atan2(lastTilePosition.Y, lastTilePosition.X));
        }

        /// <summary>
        /// By default will request core do an auto-stitch.
        /// </summary>
        /// <param name="tileLayer"></param>
        public void InitiateStitching(ITileLayer tileLayer)
        {
            //check license
            if (!LicenseManager.IsLicensed(LicensingOption.LiveStitchingOption))
            {
                throw new NotSupportedException("Stitching is not licensed");
            }

            // The license is checked first, so an unlicensed caller gets NotSupportedException
            // rather than the not-ready error.
            if (!IsReadyToStitch(tileLayer))
            {
                throw new InvalidOperationException("Tile set is not ready to stitch.");
            }

            ProjectTileLayer layer = application.ProjectManager.CurrentProject.FindLayer(tileLayer.Guid) as ProjectTileLayer;

            //request core do autostitch
            OnInitiateStitchingRequest(layer);
        }

        public bool IsReadyToStitch(ITileLayer tileLayer)
        {
            //check license
            if (!LicenseManager.IsLicensed(LicensingOption.LiveStitchingOption))
            {
                return false;
            }

            ProjectTileLayer layer = application.ProjectManager.CurrentProject.FindLayer(tileLayer.Guid) as ProjectTileLayer;
            //request core instance/offline instance to see if stitching is supported/ 
            return OnIsReadyToStitchRequest(layer);
            
        }

        public event EventHandler<IsReadyToStitchEventArgs> IsReadyToStitchRequest;
        /// <summary>
        /// Readiness comes only from subscribers: with none, the new args keep IsReadyToStitch
        /// false; with several, all share one args object and the last to set it decides.
        /// </summary>
        private bool OnIsReadyToStitchRequest(ProjectTileLayer tileLayer)
        {
            IsReadyToStitchEventArgs eventArgs = new IsReadyToStitchEventArgs() { TileLayer = tileLayer };
            EventHandler<IsReadyToStitchEventArgs> handler = IsReadyToStitchRequest;
            if (handler != null)
            {
                handler(this, eventArgs);
            }

            return eventArgs.IsReadyToStitch;
        }

        public event EventHandler<InitiateStitchingEventArgs> InitiateStitchingRequest;
        /// <summary>
        /// With no subscriber the request is dropped, and InitiateStitching returns without error.
        /// </summary>
        private void OnInitiateStitchingRequest(ProjectTileLayer tileLayer)
        {
            EventHandler<InitiateStitchingEventArgs> handler = InitiateStitchingRequest;
            if (handler != null)
            {
                handler(this, new InitiateStitchingEventArgs() { TileLayer = tileLayer });
            }
        }

        public bool Autostitch
        {
            // Read from the configuration on every access, so a settings change takes effect on
            // the next read.
            get { return application.ConfigurationManager.GetSettings<IStitchingSettings>().Autostitch; }
        }
    }

    public class IsReadyToStitchEventArgs : EventArgs
    {
        public ProjectTileLayer TileLayer { get; internal set; }
        public bool IsReadyToStitch { get; set; }
    }

    public class InitiateStitchingEventArgs : EventArgs
    {
        public ProjectTileLayer TileLayer { get; internal set; }
    }
}
