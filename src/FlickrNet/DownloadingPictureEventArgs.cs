using System;
namespace FlickrNet { public class DownloadingPictureEventArgs : EventArgs { public long BytesRead; public DownloadingPictureEventArgs(long BytesRead){ this.BytesRead = BytesRead; } } public delegate void DownloadingPictureEventHandler(object sender, DownloadingPictureEventArgs e);}
