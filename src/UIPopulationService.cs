/*
 * Keeps every plugin control added to it and lets the host filter them by interface type.
 * GetTileLayerEditControl scans the tile layer edit controls for ones that can serve a layer. It
 * prefers a control from a plugin other than the configured offline plugin.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using InterfaceControl = Rendario.Applications.Perseus.Plugin.Interfaces.IControl;
using Rendario.Applications.Perseus.Views.Interfaces;
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class UIPopulationService : IUIPopulationService, IUIPluginContainer
    {
        /// <summary>
        /// Kept in insertion order, which the lookups below preserve; duplicates are not rejected.
        /// </summary>
        private List<InterfaceControl> controls = new List<InterfaceControl>();
        private static readonly Guid offlineGuid;

        static UIPopulationService()
        {
            // Read once per process from the OfflinePluginGuid app setting; a missing or malformed
            // value makes the type's first use throw.
            offlineGuid = Guid.Parse(ConfigurationManager.AppSettings["OfflinePluginGuid"]);
        }

        public UIPopulationService()
        {
        }

        public void Initialize()
        {
        }

        public void AddControl(InterfaceControl control)
        {
            if (control.Control.DataContext == null)
            {
                control.Control.DataContext = null;
            }
            controls.Add(control);
        }

        IList<T> IUIPluginContainer.GetControlInterfaces<T>()
        {
            List<T> newList = new List<T>();
            foreach (InterfaceControl control in controls)
            {
                // The type test runs against the plugin wrapper, not its WPF control.
                if (control is T)
                {
                    newList.Add((T)control);
                }
            }
            return newList;
        }

        IList<System.Windows.Controls.Control> IUIPluginContainer.GetControls<T>()
        {
            List<System.Windows.Controls.Control> newList = new List<System.Windows.Controls.Control>();
            foreach (InterfaceControl control in controls)
            {
                if (control is T)
                {
                    // Unlike GetControlInterfaces, this returns the wrapped WPF control, not the
                    // wrapper.
                    newList.Add(control.Control);
                }
            }
            return newList;
        }

        System.Windows.Controls.Control IUIPluginContainer.GetTileLayerEditControl(ITileLayer layer)
        {
            System.Windows.Controls.Control offlineControl = null;
            System.Windows.Controls.Control onlineControl = null;

            foreach (System.Windows.Controls.Control control in ((IUIPluginContainer)this).GetControls<ITileLayerEditControl>())
            {
                ITileLayerEditControl tileControl = (ITileLayerEditControl)control;
                // Later matches overwrite earlier ones, so when two online controls can serve the
                // layer, the last one added wins.
                if (tileControl.CanServe(layer))
                {
                    if (offlineGuid.Equals(((IPluginDescriptor)tileControl).PluginGuid))
                    {
                        offlineControl = ((InterfaceControl)tileControl).Control;
                    }
                    else
                    {
                        onlineControl = ((InterfaceControl)tileControl).Control;
                    }
                }
            }

            // An online match wins, the offline control is the fallback, and null comes back when
            // none can serve the layer.
            return onlineControl ?? offlineControl;
        }
    }
}
