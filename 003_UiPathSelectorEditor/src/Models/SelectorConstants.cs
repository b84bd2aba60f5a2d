/*
 * Static lookup tables for selector tags: the attributes each tag offers, the child tag types
 * allowed under each tag, and a localized description for each attribute name. Tag-based lookups
 * first pass the tag through SubsystemToTag, which lowercases it and maps subsystem names onto tag
 * names. They then index the dictionaries directly, so a tag missing from the tables throws
 * KeyNotFoundException. Description lookups use TryGetValue and return null for unknown names
 * instead.
 */
using System.Collections.Generic;
using System.Linq;

namespace UiPath.SelectorEditor.Models
{
    static class SelectorConstants
    {
        public const string SelectorFilter = "selector";

        /// <summary>
        /// GetSelectorAttributesByTag returns these list objects themselves, not copies. A caller
        /// that adds or removes items changes the result for every later lookup of that tag.
        /// </summary>
        private static readonly Dictionary<string, List<string>> s_selectorAttributesByTag = new Dictionary<string, List<string>>
        {
            {"wnd", new List<string> {"cls", "title", "aaname", "ctrlname", "ctrlid"}},
            {"html",   new List<string> {"app", "url", "title", "htmlwindowname"}},
            {"ctrl", new List<string> {"automationid", "labeledby", "name", "role", "aastate", "virtualname", "text",
                                        "rowname"}},
            {"java", new List<string> {"name", "role", "virtualname", "tablerow", "tablecol", "rowname", "colname",
                                        "javastate"}},
            {
                "webctrl", new List<string>
                {
                    "action", "alt", "aaname", "href", "id", "innertext", "name", "parentid", "parentname",
                    "parentclass", "src", "tabindex", "tablecol", "tablerow", "colname", "rowname", "tag", "title",
                    "type", "class", "css-seelctor", "isleaf"
                }
            },
            {"sap", new List<string> {"id"}},
            {"silverlight", new List<string> {"name", "role", "text"}},
            {"uia", new List<string> {"cls", "name", "role", "automationid", "text"}}
        };

        /// <summary>
        /// Keys are matched with the default comparer, which is case-sensitive, and
        /// GetAttributeDescription does not lowercase its input. A name is found only if its casing
        /// matches a key here exactly.
        /// </summary>
        private static readonly Dictionary<string, string> s_attributesDescription = new Dictionary<string, string>
        {
            {"aaname", UiPath.SelectorEditor.LocalizationResources.strings.aaname_AttributeDescription},
            {"aastate", UiPath.SelectorEditor.LocalizationResources.strings.aastate_AttributeDescription},
            {"app", UiPath.SelectorEditor.LocalizationResources.strings.app_AttributeDescription},
            {"apppath", UiPath.SelectorEditor.LocalizationResources.strings.apppath_AttributeDescription},
            {"automationid", UiPath.SelectorEditor.LocalizationResources.strings.automationId_AttributeDescription},
            {"checked", UiPath.SelectorEditor.LocalizationResources.strings.checked_AttributeDescription},
            {"cls", UiPath.SelectorEditor.LocalizationResources.strings.cls_AttributeDescription},
            {"cookie", UiPath.SelectorEditor.LocalizationResources.strings.cookie_AttributeDescription},
            {"ctrlid", UiPath.SelectorEditor.LocalizationResources.strings.ctrlid_AttributeDescription},
            {"ctrlname", UiPath.SelectorEditor.LocalizationResources.strings.ctrlname_AttributeDescription},
            {"hasfocus", UiPath.SelectorEditor.LocalizationResources.strings.hasfocus_AttributeDescription},
            {"hwnd", UiPath.SelectorEditor.LocalizationResources.strings.hwnd_AttributeDescription},
            {"innerhtml", UiPath.SelectorEditor.LocalizationResources.strings.innerhtml_AttributeDescription},
            {"innertext", UiPath.SelectorEditor.LocalizationResources.strings.innertext_AttributeDescription},
            {"items", UiPath.SelectorEditor.LocalizationResources.strings.items_AttributeDescription},
            {"javastate", UiPath.SelectorEditor.LocalizationResources.strings.javastate_AttributeDescription},
            {"labeledby", UiPath.SelectorEditor.LocalizationResources.strings.labeledby_AttributeDescription},
            {"name", UiPath.SelectorEditor.LocalizationResources.strings.name_AttributeDescription},
            {"outerhtml", UiPath.SelectorEditor.LocalizationResources.strings.outerhtml_AttributeDescription},
            {"outertext", UiPath.SelectorEditor.LocalizationResources.strings.outertext_AttributeDescription},
            {"parentclass", UiPath.SelectorEditor.LocalizationResources.strings.parentclass_AttributeDescription},
            {"parentid", UiPath.SelectorEditor.LocalizationResources.strings.parentid_AttributeDescription},
            {"parentname", UiPath.SelectorEditor.LocalizationResources.strings.parentname_AttributeDescription},
            {"pid", UiPath.SelectorEditor.LocalizationResources.strings.pid_AttributeDescription},
            {"position", UiPath.SelectorEditor.LocalizationResources.strings.position_AttributeDescription},
            {"readystate", UiPath.SelectorEditor.LocalizationResources.strings.readystate_AttributeDescription},
            {"role", UiPath.SelectorEditor.LocalizationResources.strings.role_AttributeDescription},
            {"selecteditem", UiPath.SelectorEditor.LocalizationResources.strings.selecteditem_AttributeDescription},
            {"subsystem", UiPath.SelectorEditor.LocalizationResources.strings.subsystem_AttributeDescription},
            {"tag", UiPath.SelectorEditor.LocalizationResources.strings.tag_AttributeDescription},
            {"text", UiPath.SelectorEditor.LocalizationResources.strings.text_AttributeDescription},
            {"tid", UiPath.SelectorEditor.LocalizationResources.strings.tid_AttributeDescription},
            {"title", UiPath.SelectorEditor.LocalizationResources.strings.title_AttributeDescription},
            {"url", UiPath.SelectorEditor.LocalizationResources.strings.url_AttributeDescription},
            {"virtualname", UiPath.SelectorEditor.LocalizationResources.strings.virtualname_AttributeDescription},
            {"action", UiPath.SelectorEditor.LocalizationResources.strings.action_AttributeDescription},
            {"alt", UiPath.SelectorEditor.LocalizationResources.strings.alt_AttributeDescription},
            {"href", UiPath.SelectorEditor.LocalizationResources.strings.href_AttributeDescription},
            {"id", UiPath.SelectorEditor.LocalizationResources.strings.id_AttributeDescription},
            {"src", UiPath.SelectorEditor.LocalizationResources.strings.src_AttributeDescription},
            {"tabindex", UiPath.SelectorEditor.LocalizationResources.strings.tabindex_AttributeDescription},
            {"tableCol", UiPath.SelectorEditor.LocalizationResources.strings.tableCol_AttributeDescription},
            {"tableRow", UiPath.SelectorEditor.LocalizationResources.strings.tableRow_AttributeDescription},
            {"colName", UiPath.SelectorEditor.LocalizationResources.strings.colName_AttributeDescription},
            {"rowName", UiPath.SelectorEditor.LocalizationResources.strings.rowName_AttributeDescription},
            {"type", UiPath.SelectorEditor.LocalizationResources.strings.type_AttributeDescription},
            {"idx", UiPath.SelectorEditor.LocalizationResources.strings.idx_AttributeDescription}
        };

        /// <summary>
        /// "wnd" may contain wnd, java and ctrl elements, and "html" may contain webctrl, wnd and
        /// ctrl. Every other tag only lists its own kind as a child.
        /// </summary>
        private static readonly Dictionary<string, List<string>> s_childrenTypesByTag = new Dictionary<string, List<string>>
        {
            {"wnd", new List<string>{"wnd","java","ctrl"}},
            {"html", new List<string>{"webctrl","wnd","ctrl"}},
            {"ctrl", new List<string>{"ctrl"}},
            {"java", new List<string>{"java"}},
            {"webctrl", new List<string>{"webctrl"}},
            {"sap", new List<string>{"sap"}},
            {"silverlight", new List<string>{"silverlight"}},
            {"uia", new List<string>{"uia"}}
        };

        /// <summary>
        /// A null or whitespace tag gets a default set of four attributes. Any other tag is
        /// normalized first. For example, "Win32" becomes "win32", then "wnd", which returns cls,
        /// title, aaname, ctrlname and ctrlid.
        /// </summary>
        public static List<string> GetSelectorAttributesByTag(string tag)
        {
            if (string.IsNullOrWhiteSpace(tag))
            {
                // A new list is built on each call, unlike the shared lists returned for real
                // tags.
                return new List<string> { "app", "title", "cls", "url" };
            }
            tag = SubsystemToTag(tag);
            return s_selectorAttributesByTag[tag];
        }

        /// <summary>
        /// Returns null when the attribute has no entry, so callers must handle a missing
        /// description.
        /// </summary>
        public static string GetAttributeDescription(string attribute)
        {
            string result;
            s_attributesDescription.TryGetValue(attribute, out result);

            return result;
        }

        /// <summary>
        /// The tag must be non-null, because SubsystemToTag calls ToLower on it. Unlike
        /// GetSelectorAttributesByTag, there is no fallback for blank input.
        /// </summary>
        public static List<string> GetChildrenTypeByParentTag(string tag)
        {
            tag = SubsystemToTag(tag);
            return s_childrenTypesByTag[tag];
        }

        /// <summary>
        /// Wraps each child type as an empty element in a new list. For example, "html" gives
        /// "&lt;webctrl /&gt;", "&lt;wnd /&gt;" and "&lt;ctrl /&gt;".
        /// </summary>
        public static List<string> GetChildrenSelectorByParentTag(string tag)
        {
            return GetChildrenTypeByParentTag(tag).Select(c => $"<{c} />").ToList();
        }

        /// <summary>
        /// Only "aa" and "win32" are renamed, to "ctrl" and "wnd". Every other value just comes
        /// back lowercased, so "HTML" gives "html". ToLower uses the current culture.
        /// </summary>
        private static string SubsystemToTag(string ss)
        {
            ss = ss.ToLower();

            if (ss == "aa")
            {
                ss = "ctrl";
            }
            else
            {
                if (ss == "win32")
                {
                    ss = "wnd";
                }
            }
            return ss;
        }
    }
}
