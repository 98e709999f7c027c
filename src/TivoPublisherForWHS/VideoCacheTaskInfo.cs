/*
 * Wraps a single file path string, set by the constructor.
 */
namespace TivoPublisherForWHS
{
    public class VideoCacheTaskInfo
    {
        public string filename;
        public VideoCacheTaskInfo(string Filename)
        {
            filename = Filename;
        }
    }
}
