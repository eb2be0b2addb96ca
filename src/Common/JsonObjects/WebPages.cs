/*
 * Shapes for listing, adding and removing web pages: the listing pairs each page id with its key,
 * the add request wraps the page's settings, and the remove request carries only the page id.
 */
using System.Collections.Generic;

namespace Landanix.Plugin.Common.JsonObjects;

public class WebPages
{
    public List<WebPageData> WebPageData { get; set; } = new();
}

public class WebPageData
{
    public WebPageId WebPageId { get; set; }
    public string Key { get; set; }
}

public class WebPageId
{
    public string Id { get; set; }
}

public class AddWebPageRequest
{
    /// <summary>
    /// Because the add data sits in a wrapper, the serialized body nests it under one property.
    /// </summary>
    public AddWebPageData AddWebPageData { get; set; }
}

/// <summary>
/// The settings page that ACS shows for the plug-in, served at Uri.
/// </summary>
public class AddWebPageData
{
    public Dictionary<string, string> LanguageContainer { get; set; }
    public string Key { get; set; }
    public string Uri { get; set; }
    public string PluginId { get; set; }
    public string HelpTopicId { get; set; }
    public Dictionary<string, string> ToolTips { get; set; }
    public Dictionary<string, string> GroupLanguageContainer { get; set; }
    public string ProductionStatus { get; set; }
    public string Type { get; set; }
    public string UserPermission { get; set; }
}

public class RemoveWebPageRequest
{
    public RemoveWebPageData RemoveWebPageData { get; set; }
}

public class RemoveWebPageData
{
    public WebPageId WebPageId { get; set; }
}
