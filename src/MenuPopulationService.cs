/*
 * Collects menu entries that plugins supply for named menus. Each plugin registers a factory under
 * a menu name and its Guid; GetItemsForMenu runs every factory for that menu, walks each built
 * Menu, and returns its controls as a flat list tagged with the plugin Guid and a slash-separated
 * path, detaching each control from the built Menu. ReleaseItemsForMenu takes such a list back and
 * parents the controls in a new Menu.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Interfaces;
using System.Windows.Controls;
using System.Collections;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Logging;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class MenuPopulationService : IMenuPopulationService, IMenuPluginContainer
    {
        /// <summary>
        /// One entry per menu name, created on first registration and never removed; unregistering
        /// only removes a plugin's record from it.
        /// </summary>
        private Dictionary<string, MenuAddons> menusAddons = new Dictionary<string, MenuAddons>();

        public MenuPopulationService()
        {

        }

        public void Initialize()
        {
        }

        public void RegisterMenuAddon(string menuName, Guid pluginGuid, Func<Menu> creationMethod)
        {
            MenuAddons menu;
            if (!this.menusAddons.TryGetValue(menuName, out menu))
            {
                menu = new MenuAddons(menuName);
                this.menusAddons.Add(menuName, menu);
            }
            // Dictionary.Add throws ArgumentException when the same plugin Guid registers twice
            // for one menu.
            menu.Addons.Add(pluginGuid, new MenuAddonRecord(menuName, pluginGuid, creationMethod));
        }

        /// <summary>
        /// Unknown menu names and Guids are ignored.
        /// </summary>
        public void UnregisterMenuAddon(string menuName, Guid pluginGuid)
        {
            MenuAddons menu;
            if (this.menusAddons.TryGetValue(menuName, out menu))
            {
                menu.Addons.Remove(pluginGuid);
            }
        }

        public IList<IMenuItem> GetItemsForMenu(string menuName)
        {
            MenuAddons menu;
            if (!this.menusAddons.TryGetValue(menuName, out menu))
            {
                // Null only for a name never registered; a menu whose add-ons were all
                // unregistered yields an empty list.
                return null;
            }

            List<IMenuItem> items = new List<IMenuItem>();
            foreach (MenuAddonRecord record in menu.Addons.Values)
            {
                try
                {
                    // The factory runs on every call, so each call builds new controls. A null
                    // Menu or a throwing factory is logged and skipped, but items added from that
                    // Menu before the failure stay in the list.
                    Menu m = record.CreationMethod();
                    this.PopulateWithItems(items, m.DataContext, m.Items, menuName, record.PluginGuid);
                }
                catch (Exception exception)
                {
                    Log.WriteException("Could not create menu item.", "InternalError", "MenuPopulationService", exception);
                }
            }

            return items;
        }

        public void ReleaseItemsForMenu(string menuName, IList<IMenuItem> items)
        {
            // The new Menu is not stored anywhere; it only becomes the parent of the returned
            // controls.
            Menu menu = new Menu();
            foreach (IMenuItem item in items)
            {
                menu.Items.Add(item.MenuControl);
            }
        }

        /// <summary>
        /// Flattens one level of items into pluginMenuItems and recurses into named submenus.
        /// Example: menu File holding MenuItem open with child recent, a Separator named extra,
        /// then exit, gives open at File, recent at File/open, extra at File and exit at
        /// File/extra. Items that are not Controls are skipped and stay where they are.
        /// </summary>
        private void PopulateWithItems(IList<IMenuItem> pluginMenuItems, object dataContext, ItemCollection items, string path, Guid pluginGuid)
        {
            // A named Separator changes the path of the siblings after it, while submenus build
            // their children's path from path, not currentPath.
            string currentPath = path;
            List<Control> controlsToRemove = new List<Control>();
            foreach (object obj in items)
            {
                Control control = obj as Control;

                if (control != null)
                {
                    // Removal waits until after the loop because changing the ItemCollection
                    // during enumeration throws.
                    controlsToRemove.Add(control);
                    PluginMenuItem menuItem = new PluginMenuItem(pluginGuid, control, currentPath);
                    pluginMenuItems.Add(menuItem);

                    // Unnamed controls are not walked, so the children of an unnamed submenu stay
                    // inside it.
                    if (!string.IsNullOrWhiteSpace(control.Name))
                    {
                        if (control is ItemsControl) // this includes Menu and MenuItem
                        {
                            ItemsControl ic = (ItemsControl)control;
                            if (ic.Items != null && ic.Items.Count > 0)
                            {
                                // Children get the nearest non-null DataContext, falling back to
                                // the one passed in.
                                this.PopulateWithItems(pluginMenuItems, ic.DataContext != null ? ic.DataContext : dataContext, ic.Items, path + '/' + ic.Name, pluginGuid);
                            }
                        }
                        else if (control is Separator)
                        {
                            currentPath = path + '/' + control.Name;
                        }
                    }
                }
            }
            foreach (Control control in controlsToRemove)
            {
                items.Remove(control);
                // Checked after the control leaves the built Menu, so a DataContext it only
                // inherited from there no longer counts and is replaced by the walked context.
                if (control.DataContext == null)
                {
                    control.DataContext = dataContext;
                }
            }
        }

        private class MenuAddons
        {
            public MenuAddons(string menuName)
            {
                this.MenuName = menuName;
                this.Addons = new Dictionary<Guid, MenuAddonRecord>();
            }

            public string MenuName { get; private set; }
            public Dictionary<Guid, MenuAddonRecord> Addons { get; private set; }
        }

        private class MenuAddonRecord
        {
            public MenuAddonRecord(string menuName, Guid pluginGuid, Func<Menu> creationMethod)
            {
                this.MenuName = menuName;
                this.PluginGuid = pluginGuid;
                this.CreationMethod = creationMethod;
            }

            public string MenuName { get; private set; }
            public Guid PluginGuid { get; private set; }
            public Func<Menu> CreationMethod { get; private set; }
        }

        /// <summary>
        /// Immutable record pairing a detached control with its plugin and path.
        /// </summary>
        private class PluginMenuItem : IMenuItem
        {
            public PluginMenuItem(Guid pluginGuid, Control item, string itemPath)
            {
                this.PluginGuid = pluginGuid;
                this.MenuControl = item;
                this.MenuItemPath = itemPath;
            }

            public Control MenuControl { get; private set; }
            public string MenuItemPath { get; private set; }
            public Guid PluginGuid { get; private set; }
        }
    }
}
