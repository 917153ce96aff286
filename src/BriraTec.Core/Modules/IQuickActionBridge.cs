/*
 * Lets modules add quick-action entries and check whether a target already exists.
 */
namespace BriraTec.Core.Modules;

/// <summary>插件/外部功能模块向“快捷动作”面板添加条目的桥接点。</summary>
public interface IQuickActionBridge
{
    (bool Ok, string Message) Add(QuickActionDraft draft);
    bool ContainsTarget(string target);
}
