namespace LanriDor.Settings;

/// <summary>
/// A new session is refused: the sessions in use reached the licensed maximum or the site's limit.
/// </summary>
public class SGConcurrentUsersException : Exception
{
    public SGConcurrentUsersException(string message) : base(message)
    {
    }
}
