/*
 * A camera already chosen for the forensic search: its entity Guid and the text shown for it. The
 * camera picker keeps these cameras out of its tree.
 */
using System;

namespace ForensicSearchClient.ConfigPages.SelectCamera
{
    public class CameraData
    {
        public Guid Id { get; set; }

        public string DisplayData { get; set; }
    }
}
