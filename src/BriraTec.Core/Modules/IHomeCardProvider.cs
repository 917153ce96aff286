/*
 * Supplies a single home-page card describing a module.
 */
namespace BriraTec.Core.Modules;

public interface IHomeCardProvider
{
    HomeCardInfo GetHomeCard();
}
