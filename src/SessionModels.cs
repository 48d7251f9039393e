namespace TeltaBex
{
    /// <summary>
    /// Another app user near this phone, as the server lists them.
    /// </summary>
    public class AppUSerLocations
    {
    }

    /// <summary>
    /// The extras images of the session.
    /// </summary>
    public class ImageListModel
    {
    }

    public class IconCache
    {
    }
}
