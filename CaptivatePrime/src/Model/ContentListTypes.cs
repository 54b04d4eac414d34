/*
 * Names of the home screen's learning lists: the list a card came from (Content_List_Type, kept
 * as text in a card's listType), where its content comes from (Content_Source) and which tab of
 * the learning list page opens (Content_Type).
 */
namespace CaptivatePrime.Model
{
    public sealed class Content_List_Type
    {
        public static readonly Content_List_Type com_Recently_Visited = new Content_List_Type("com_Recently_Visited");
        public static readonly Content_List_Type com_Recommended = new Content_List_Type("com_Recommended");
        public static readonly Content_List_Type com_Peer_Reco = new Content_List_Type("com_Peer_Reco");
        public static readonly Content_List_Type com_Admin_Reco = new Content_List_Type("com_Admin_Reco");
        public static readonly Content_List_Type PathwayList = new Content_List_Type("PathwayList");

        readonly string name;

        Content_List_Type(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            return name;
        }

        public static implicit operator string(Content_List_Type type)
        {
            return type?.name;
        }
    }

    public enum Content_Source
    {
        localcontent_lo,
        learningcontent_override
    }

    public enum Content_Type
    {
        com_Recently_Visited,
        com_AdminList,
        com_PeerList,
        com_SkillsList
    }
}
