/*
 * Builds the JavaScript that ChatSurface injects into its chat views to restyle the page. The
 * script writes the chosen theme onto the root element and places the Css stylesheet in a single
 * style element. The dark values in Css apply by default, and the root attribute switches them to
 * the light set. The script is used twice: it is registered to run at each document creation, and
 * it is executed again after navigations and theme changes. Because it reuses the same style
 * element each time, running it again updates the styles instead of stacking duplicates.
 */
using System.Web.Script.Serialization;

/// <summary>
/// Has no state: each call to Script builds the full script text again from the theme argument and
/// the constant stylesheet.
/// </summary>
static class ChatTheme
{
    /// <summary>
    /// Dark values are the default; light values apply only when the script sets
    /// data-weldavia-theme to light on the root element.
    /// </summary>
    internal const string Css = @"
:root {
 --yc-bg:#1c1c1e;--yc-panel:#242427;--yc-hover:#303034;--yc-input:#202023;
 --yc-border:#38383e;--yc-text:#eeeef1;--yc-muted:#ababb6;--yc-blue:#3668d9;
 --yc-selected:#29344d;--yc-accent:#9bbcff;--yc-scroll:#56565f;
 color-scheme:dark!important;
}
:root[data-weldavia-theme=light] {
 --yc-bg:#fafafa;--yc-panel:#fff;--yc-hover:#e9e9ed;--yc-input:#f0f0f2;
 --yc-border:#dcdce2;--yc-text:#252529;--yc-muted:#62626f;--yc-blue:#2f5fc7;
 --yc-selected:#e3eafb;--yc-accent:#2857b8;--yc-scroll:#b4b4bd;
 color-scheme:light!important;
}
:root,.imDark,.imLight,.chatDark,.chatLight {
 --color-BGPrimary:var(--yc-bg)!important;--color-BGPrimary2:var(--yc-bg)!important;
 --color-BGSecondary:var(--yc-panel)!important;--color-BGSecondary3:var(--yc-bg)!important;
 --color-BGSecondaryWeb:var(--yc-bg)!important;--color-BGNavigationBar:var(--yc-panel)!important;
 --color-BGPanelGray:var(--yc-bg)!important;--color-BGPanelTint:var(--yc-panel)!important;
 --color-BGPanelTone:var(--yc-panel)!important;--color-BGPanelToneWeb:var(--yc-panel)!important;
 --color-BGCard:var(--yc-panel)!important;--color-BGCard2:var(--yc-hover)!important;
 --color-BGCard3:var(--yc-hover)!important;--color-BGCardSolid:var(--yc-panel)!important;
 --color-BGInput:var(--yc-input)!important;--color-BGInput2:var(--yc-input)!important;
 --color-BGInput3:var(--yc-hover)!important;--color-BGInput4:var(--yc-panel)!important;
 --color-BGInput5:var(--yc-hover)!important;--BgInputSolid:var(--yc-input)!important;
 --color-BGIMBubble:var(--yc-hover)!important;--color-BGIMReplyQuote:var(--yc-panel)!important;
 --color-BGPlaceholderDefault:var(--yc-hover)!important;--color-BGPlaceholderOpaque:var(--yc-panel)!important;
 --color-BGPopoverDefault:var(--yc-panel)!important;--color-BGPopoverPressed:var(--yc-hover)!important;
 --color-BGToast:var(--yc-panel)!important;--color-BGTabHightlight:var(--yc-hover)!important;
 --DialogModalBg:var(--yc-panel)!important;--DialogModalBg2:var(--yc-bg)!important;
 --DialogModalBg3:var(--yc-panel)!important;--DialogModalBg4:var(--yc-panel)!important;
 --ConversationSelectedBg:var(--yc-selected)!important;--ConversationStickOnTopBg:var(--yc-panel)!important;
 --ConversationDescColor:var(--yc-muted)!important;--ConversationSplitLineColor:transparent!important;
 --color-TextPrimary:var(--yc-text)!important;--color-TextSecondary:var(--yc-text)!important;
 --color-TextTertiary:var(--yc-muted)!important;--color-TextTertiary2:var(--yc-muted)!important;
 --color-TextTertiary3:var(--yc-muted)!important;--color-TextQuaternary:var(--yc-muted)!important;
 --color-TextQuaternary2:var(--yc-muted)!important;--color-TextQuaternary3:var(--yc-muted)!important;
 --color-LinePrimary:var(--yc-border)!important;--color-LinePrimary2:var(--yc-border)!important;
 --color-LineSecondary:var(--yc-border)!important;--color-LineTertiary:var(--yc-border)!important;
 --color-Primary:var(--yc-blue)!important;--color-BrandPrimary:var(--yc-blue)!important;
 --color-TextActionPrimary:var(--yc-accent)!important;--color-bg-b1:var(--yc-panel)!important;
 --color-bg-b1-white:var(--yc-panel)!important;--color-bg-b2:var(--yc-hover)!important;
 --color-text-t0:var(--yc-text)!important;--color-text-t1:var(--yc-text)!important;
 --color-text-t2:var(--yc-muted)!important;--color-text-t3:var(--yc-muted)!important;
 --color-text-t4:var(--yc-muted)!important;--color-secondary-default:var(--yc-hover)!important;
}
html,body {background:var(--yc-bg)!important;min-width:0!important;color:var(--yc-text)!important;}
.componentsEntrywrapper {font-family:'Microsoft YaHei UI','Microsoft YaHei',sans-serif!important;}
.componentsEntrywrapper * {scrollbar-color:var(--yc-scroll) transparent!important;}
.componentsEntrywrapper ::selection {background:var(--yc-selected);color:var(--yc-text);}
.LeftPanelHeaderheader,.RightPanelHeaderconvHeader {height:60px!important;background:var(--yc-panel)!important;}
.LeftPanelHeaderheader {gap:10px!important;padding:12px!important;border-bottom:1px solid var(--yc-border);}
.conversationConversationListwrapper {padding:6px!important;}
.conversationConversationItemwrapper {border-radius:8px!important;padding-left:10px!important;height:64px!important;}
.conversationConversationItemwrapper:hover {background:var(--yc-hover);}
.conversationConversationItemwrapper.conversationConversationItemcurConversation {background:var(--yc-selected)!important;}
.conversationConversationItemwrapper.conversationConversationItemcurConversation .conversationConversationItemtitle {color:var(--yc-accent)!important;}
.conversationConversationItemrowArea2 {border-bottom:0!important;}
.searchSearchInputim-saas-input {border:1px solid var(--yc-border)!important;background:var(--yc-input)!important;}
.searchSearchInputim-saas-input:focus-within {border-color:var(--yc-accent)!important;}
.componentsEntrywrapper [contenteditable] {caret-color:var(--yc-accent)!important;}
.componentsEntrywrapper :focus-visible {outline:2px solid var(--yc-accent);outline-offset:2px;}
.RightPanelEmptywrapper {opacity:.5;}
.messageModalMsgInputwrapper {border-radius:12px!important;border:1px solid var(--yc-border)!important;background:var(--yc-input)!important;margin:12px 16px 16px!important;}
.messageModalMsgInputwrapper:focus-within {border-color:var(--yc-accent)!important;}
.messageEditorinputArea:focus-visible {outline:none!important;}

";
    /// <summary>
    /// The theme string is embedded through JavaScriptSerializer, which turns it into a quoted and
    /// escaped JavaScript string literal. For example, Script("light") sets dataset.weldaviaTheme
    /// to "light". The DOM exposes that as the data-weldavia-theme="light" attribute, which the
    /// light selector in Css matches. Any other value, such as "dark", leaves the default dark
    /// variables in effect. The whole stylesheet is serialized the same way, so its quotes and line
    /// breaks cannot end the literal early.
    /// </summary>
    internal static string Script(string theme)
    {
        // The page check is stricter than Official: it requires exactly the www host and exactly
        // the "/chat" path, with the query string ignored, so other official pages are left
        // unstyled. When the script runs before the document element exists, applying is deferred
        // to a single DOMContentLoaded event. Later runs find the style element by its id and only
        // replace its text.
        return "(()=>{if(location.hostname!=='www.douyin.com'||location.pathname!=='/chat')return;"
            + "const apply=()=>{document.documentElement.dataset.weldaviaTheme="
            + new JavaScriptSerializer().Serialize(theme)
            + ";let style=document.getElementById('weldavia-chat-theme');if(!style){style=document.createElement('style');"
            + "style.id='weldavia-chat-theme';document.documentElement.appendChild(style);}style.textContent="
            + new JavaScriptSerializer().Serialize(Css)
            + ";};if(document.documentElement)apply();else document.addEventListener('DOMContentLoaded',apply,{once:true});})();";
    }
}
