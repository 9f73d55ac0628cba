// Stand-in for the maker's update-server client library (see README.md): not the real library.
namespace JaldeMex.SesuBrick.DAD
{
    public enum NotificationServer
    {
        Production,
    }
}
