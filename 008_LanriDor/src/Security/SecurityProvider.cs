namespace LanriDor.Security;

/// <summary>SecurityProvider singleton</summary>
public static class SecurityProvider
{
    /// <summary>
    /// static constructor - setup the singleton
    /// </summary>
    static SecurityProvider()
    {
        // Current is set once, when the type initializes, to a FormsDefaultSecurityProvider. Its
        // private setter means only this class can replace it.
        Current = (ISFSSecurity)Activator.CreateInstance(typeof(FormsDefaultSecurityProvider));
    }

    /// <summary>Gets the current security provider</summary>
    /// <value>The current security provider</value>
    public static ISFSSecurity Current { get; private set; }
}
