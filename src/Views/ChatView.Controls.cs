/*
 * Picks the data template for each creative chat message. The five recognised Kind strings map to
 * their own templates. Any other Kind, including null, falls back to a text template chosen by
 * IsUser.
 */
using System.Windows;
using System.Windows.Controls;
using Calnolin.Client.ViewModels;

namespace Calnolin.Client.Views;

// 创作对话消息区的气泡样式选择：按 CreativeChatMessage.Kind 选模板，文本消息按发送方区分。
public sealed class CreativeBubbleTemplateSelector : DataTemplateSelector
{
    public DataTemplate? UserTextTemplate { get; set; }
    public DataTemplate? AssistantTextTemplate { get; set; }
    public DataTemplate? CaseTemplate { get; set; }
    public DataTemplate? ImageTemplate { get; set; }
    public DataTemplate? ParamsTemplate { get; set; }
    public DataTemplate? TaskTemplate { get; set; }
    public DataTemplate? ResultTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        // Items that are not a CreativeChatMessage get the base class's selection.
        if (item is not CreativeChatMessage message) return base.SelectTemplate(item, container);
        // A template property left unset makes this return null for that kind.
        return message.Kind switch
        {
            "case" => CaseTemplate,
            "image" => ImageTemplate,
            "params" => ParamsTemplate,
            "task" => TaskTemplate,
            "result" => ResultTemplate,
            _ => message.IsUser ? UserTextTemplate : AssistantTextTemplate,
        };
    }
}
