using System.Collections.Generic;

/// <summary>
/// Serialized as the card message body; the serializer writes property names as declared, so the
/// lowercase names are the JSON keys the webhook receives.
/// </summary>
public class CMSTeamsData
{
    // @type定義
    private static readonly string STR_TYPEDATA = "MessageCard";
    // context定義
    private static readonly string STR_CONTEXT = "https://schema.org/extensions";

    // common header

    /// <summary>
    /// @type
    /// </summary>
    public string type { get; set; }

    /// <summary>
    /// context
    /// </summary>
    public string context { get; set; }

    /// <summary>
    /// title
    /// </summary>
    public string title { get; set; }

    /// <summary>
    /// summary
    /// </summary>
    public string summary { get; set; }

    /// <summary>
    /// sections
    /// </summary>
    public List<CSection> sections { get; set; }

    /// <summary>
    /// Constructor(use default @type, context)
    /// </summary>
    /// <param name="strTitle">title value</param>
    public CMSTeamsData(string strTitle)
    {
        // The serializer cannot emit "@type" or "@context" as property names, so these are written
        // as "type" and "context" and the "@" is inserted into the JSON text afterwards.
        this.type = STR_TYPEDATA;
        this.context = STR_CONTEXT;
        this.title = strTitle;
        // Summary repeats the title so the card always carries both fields with the same text.
        this.summary = strTitle;
        this.sections = new List<CSection>();
    }
}
// class定義 Section定義
public class CSection
{
    // body of section

    /// <summary>
    /// facts
    /// </summary>
    public List<CFact> facts { get; set; }

    /// <summary>
    /// Constructor
    /// </summary>
    public CSection()
    {
        this.facts = new List<CFact>();
    }
}

// class定義 Fact定義
public class CFact
{
    // body of fact

    /// <summary>
    /// name
    /// </summary>
    public string name { get; set; }

    /// <summary>
    /// value
    /// </summary>
    public string value { get; set; }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="name">name value</param>
    /// <param name="value">value value</param>
    public CFact(string name, string value)
    {
        this.name = name;
        this.value = value;
    }
}
