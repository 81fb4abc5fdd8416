/*
 * Reports whether an upload went through and the id given to the file.
 */
namespace MOCommunicator
{
    public class UploadResult
    {
        public bool IsUploaded { get; set; }
        public string FileId { get; set; }
    }
}
