namespace FlickrNet
{
    using System;

    /// <summary>
    /// <para>Used to specify the media type that photo searches should return.</para>
    /// </summary>
    [Serializable]
    public enum PhotoSearchMediaType { 
        /// <summary>
        /// Photos only.
        /// </summary>
        Photos, 
        /// <summary>
        /// Videos only.
        /// </summary>
        Videos, 
        /// <summary>
        /// All media types.
        /// </summary>
        All 
    }
}
