// Stand-in for nopCommerce: Nop.Core.Configuration.ISettings, the marker of settings classes.
namespace Nop.Core.Configuration;

public partial interface ISettings
{
}
