/*
 * A plain entry holding an id, a title, an icon name and a target Type.
 */
#region

using System;

#endregion

namespace CaptivatePrime.Model
{
    public class MasterPageItem
    {
        public int id { get; set; }
        public string Title { get; set; }

        public string Icon { get; set; }

        public Type TargetType { get; set; }
    }
}
