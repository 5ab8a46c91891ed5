/*
 * Gives YARP the same shared PortforwardConfig instance on every GetConfig call.
 */
using Yarp.ReverseProxy.Configuration;

public class PortforwardConfigProvider : IProxyConfigProvider
{
    PortforwardConfig _config;
    public PortforwardConfigProvider(PortforwardConfig config)
    {
        this._config = config;
    }
    public IProxyConfig GetConfig()
    {
        return _config;
    }
}
