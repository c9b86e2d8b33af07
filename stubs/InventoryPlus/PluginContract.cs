/*
 * Stand-in for the InventoryPlus host's plug-in contract. The host discovers an IVisualPlugin
 * export through MEF, gives it the company connection, shows the view it returns and listens to
 * RaisePluginEvent for requests; PluginEventArgs carries the requesting plug-in's type and a
 * dynamic parameter bag whose Action member names the request.
 */
using System;
using System.Collections.Generic;

namespace InventoryPlusPlugIn
{
    /// <summary>Kinds of plug-in the host knows.</summary>
    public enum PluginType
    {
        JobCard
    }

    /// <summary>A request raised by a plug-in for the host to act on.</summary>
    public class PluginEventArgs : EventArgs
    {
        public PluginType pluginType { get; set; }
        public object param { get; set; }
    }

    /// <summary>The members the host calls on a visual plug-in.</summary>
    public interface IVisualPlugin
    {
        string Name { get; set; }
        string Connection { get; set; }
        byte[] image { get; }
        int Permission { get; }
        List<PluginType> Extention { get; }
        object GetView();
        object GetView(object paramIn);
        void Func(object paramIn);
        event EventHandler<PluginEventArgs> RaisePluginEvent;
    }
}
