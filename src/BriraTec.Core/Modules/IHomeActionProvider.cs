/*
 * Supplies home-page action entries for a module as HomeActionInfo items.
 */
namespace BriraTec.Core.Modules;

/// <summary>
/// 把插件功能暴露成前端首页可用的“资源/插件”卡片（虚拟模块）。
/// </summary>
public interface IHomeActionProvider
{
    IEnumerable<HomeActionInfo> GetHomeActions();
}
