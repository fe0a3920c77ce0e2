// Stand-in for the agent (the host program): holds the plug-ins the host loaded.
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.Client.Framework.Interfaces;

namespace Stubs
{
    public sealed class Agent : IAgent
    {
        public List<object> Plugins { get; } = new List<object>();

        /// <summary>
        /// The first loaded plug-in of the given type, or null.
        /// </summary>
        public object FindPluginByType(Type type) => Plugins.FirstOrDefault(type.IsInstanceOfType);
    }
}
