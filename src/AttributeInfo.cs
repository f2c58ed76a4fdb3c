namespace CynoNex
{
    /// <summary>
    /// Tag payload of every tree item; HasChildren picks the book icon instead of the page icon.
    /// </summary>
    public class AttributeInfo
    {
        public string? Id { get; set; }
        public string? Title { get; set; }
        public string? Link { get; set; }
        public bool HasChildren { get; set; }
        public AttributeInfo(string id, string title, string link, bool hasChildren)
        {
            Id = id;
            Title = title;
            Link = link;
            HasChildren = hasChildren;
        }
        public override string ToString()
        {
            return $"Id: {Id}, Title: {Title}, Link: {Link}, Children: {HasChildren}";
        }

    }
}
