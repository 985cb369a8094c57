// Stand-in for the maker's TelteFen.Tools library (not served by any registry): the settings
// base class that NotifyMeWhen's AppSettings derives from. The project uses none of its members.
namespace TelteFen.Tools
{
    public abstract class BaseSettings
    {
    }
}
