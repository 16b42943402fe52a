/*
 * RequestAcquisition passes the given tile set layer GUIDs to whatever handler is assigned to
 * AcquisitionRequested, and does nothing when none is.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class AcquisitionRequestService : IAcquisitionRequestService
    {
        public EventHandler<EventArgs<IEnumerable<Guid>>> AcquisitionRequested { get; set; }

        public void RequestAcquisition(IEnumerable<Guid> tileSetLayerGuids)
        {
            // The delegate is read once so that the null check and the call use the same value.
            EventHandler<EventArgs<IEnumerable<Guid>>> local = AcquisitionRequested;
            if (local != null)
                local(this, new EventArgs<IEnumerable<Guid>>(tileSetLayerGuids));
        }
    }
}
