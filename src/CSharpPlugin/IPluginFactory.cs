/*
 * Contract for building a plugin object from a DXP client.
 */
using DXP;

namespace CSharpPlugin
{
    public interface IPluginFactory
    {
        object InvokePluginFactory(IClient client);
    }

}
