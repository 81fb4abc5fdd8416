/*
 * Backs up each selected user's OneDrive into a local folder tree under the job's destination
 * path. startBackup copies the job's source credentials into shared state, checks for a stop
 * request before each user and runs UserDrive for that user, waiting for it to finish before
 * moving on. UserDrive replaces the shared token handler with one built from those credentials,
 * lists the drive root and hands the items to ProcessDriveItems. That method mirrors folders as
 * local directories, recurses into them and downloads each file in 10 MB ranges through
 * DownloadLargeFileInChunks. Errors are logged per user and per item, so one failure does not stop
 * the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using User = CommonAPI.User;

public partial class OneDriveEnurum
{
    private TokkenHandler m_objTokenHandler;
    private LogGenerator m_objLogger;
    /// <summary>
    /// Allows at most three user backups at once; a slot is taken before each user's task starts
    /// and released in its finally block.
    /// </summary>
    private readonly Semaphore m_SemaphoreForUsersControl = new Semaphore(3, 3);
    private LocalOprations.CExecutionHandlerForBackend m_CExeHandler;
    private Credentials m_SrcCred = new Credentials();
    private LocalOprations.CExecutionHandlerForBackend m_objExecutionHandler;

    public OneDriveEnurum(TokkenHandler tokenHandler, LogGenerator logger, CExecutionHandlerForBackend exeHandler)
    {
        m_objTokenHandler = tokenHandler;
        m_objLogger = logger;
        m_CExeHandler = exeHandler;
    }
    

    /// <summary>
    /// Returns without work when the drive is not selected or DestinationPath is null. m_SrcCred
    /// must be filled here before any UserDrive call, because UserDrive builds its token handler
    /// from it.
    /// </summary>
    public async Task startBackup(CommonAPI.Job objJob, LogGenerator objLogger)
    {
        List<Task> tasks = new List<Task>();

        if (objJob.isDriveSelected == false)
        {
            objLogger.WriteLog("Drive was not selected", "startBackup");
            return;
        }

        m_SrcCred = new Credentials
        {
            TenantId = objJob.SourceCredential.TenantId,
            ClientId = objJob.SourceCredential.ClientId,
            ClientSecret = objJob.SourceCredential.ClientSecret
        };

        if (m_SrcCred == null)
        {
            return;
        }

        if (objJob.DestinationPath == null)
        {
            return;
        }
        string destinationPath = objJob.DestinationPath;

        for (int i = 0; i < objJob.OneDriveUsersList.Count; i++)
        {
            var user = objJob.OneDriveUsersList[i];
            // The stop status is checked once per user before that user starts; a stop raised
            // during a user's backup lets that user finish first.
            if (m_CExeHandler != null && m_CExeHandler.GetCurrentJobStatus() == StatusEnum.Stopped)
            {
                objLogger.WriteLog("Process Stopped by User", "startBackup");
                return;
            }

            m_SemaphoreForUsersControl.WaitOne();
            // Wait blocks until this user's backup completes, so users run in list order; the
            // finally releases the slot even when UserDrive throws.
            Task.Run(async () =>
            {
                try
                {
                    User mapping = new User
                    {
                        UserId = user.Id,
                        destination = destinationPath,
                    };

                    await UserDrive(mapping,objLogger);
                }
                finally
                {
                    m_SemaphoreForUsersControl.Release();
                }
            }).Wait();
        }
    }

    /// <summary>
    /// Swaps in a per-user LogGenerator and sets m_objTokenHandler to a new handler;
    /// ProcessDriveItems and DownloadLargeFileInChunks build OneDriveOperations from that field, so
    /// they act with this user's handler.
    /// </summary>
    public async Task UserDrive(CommonAPI.User user, LogGenerator logger)
    {
        try
        {
            string userId = user.UserId;


            logger = new LogGenerator(userId, string.Empty);
            var objTokenHandler = new TokkenHandler(m_SrcCred.TenantId, m_SrcCred.ClientId, m_SrcCred.ClientSecret, logger);
            m_objTokenHandler = objTokenHandler;

            var error = "";
            var token = objTokenHandler.GetToken(ref error);
            // A non-empty error, not an empty token, is what ends this user's backup early.
            if (!string.IsNullOrEmpty(error))
            {
                logger.WriteLog("[Error]: " + error, "UserDrive");
                return;
            }

            // The yyyyMMdd_HHmmss stamp gives each run its own folder under destination and
            // userId, distinct down to the second.
            string localPath = Path.Combine(user.destination, userId, "OneDrive_Backup" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));

            var drive = new OneDriveOperations(m_objTokenHandler, logger, m_CExeHandler);
            // An empty item id lists the drive root.
            var items = drive.GetItems("", userId, ref error);
            if (!string.IsNullOrEmpty(error))
            {
                logger.WriteLog("[API Error]: " + error, "UserDrive");
                return;
            }
            await ProcessDriveItems(items, token, userId, localPath, logger);

        }

        catch (Exception ex)
        {
            logger.WriteLog("[Exception]: " + ex.Message, "UserDrive");
        }
    }

    /// <summary>
    /// Walks the tree depth-first. A failed child listing is logged and recursion still goes on
    /// with whatever GetItems returned, and each item's exception is caught so its siblings are
    /// still processed.
    /// </summary>
    public async Task ProcessDriveItems(List<OneDriveOperations.ItemDetails> items, string token, string user, string localPath, LogGenerator logger)
    {
        try
        {
            foreach (var item in items)
            {
                try
                {
                    if (!item.isFile)
                    {
                        string folderPath = Path.Combine(localPath, item.Name);
                        if (!Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);

                        logger.WriteLog($" Folder: {item.Name}", "ProcessDriveItems");

                        var error = "";
                        OneDriveOperations drive = new OneDriveOperations(m_objTokenHandler, logger, m_CExeHandler);
                        var childItems = drive.GetItems(item.Id, user, ref error);
                        if (!string.IsNullOrEmpty(error))
                        {
                            logger.WriteLog($"[child API Error]{error}", "ProcessDriveItems");
                        }
                        await ProcessDriveItems(childItems, token, user, folderPath, logger);
                    }

                    else
                    {
                        string filePath = Path.Combine(localPath, item.Name);
                        logger.WriteLog($" File: {item.Name}", "ProcessDriveItems");
                        logger.WriteLog($" File: {item.Size}", "ProcessDriveItems");
                        long size = item.Size;
                        await DownloadLargeFileInChunks(token, user, item.Id, filePath, size);
                    }
                }
                catch (Exception ex)
                {
                    logger.WriteLog($"Item Error ({item.Name}): {ex.Message}", "ProcessDriveItems");
                }
            }
        }
        catch (Exception ex)
        {
            logger.WriteLog("[Process Error]: " + ex.Message, "ProcessDriveItems");
        }
    }

    /// <summary>
    /// Writes fileSize bytes to savePath as inclusive byte ranges of at most 10 MB, then checks the
    /// written length. For a 26,214,400-byte file the ranges are 0–10,485,759,
    /// 10,485,760–20,971,519 and 20,971,520–26,214,399; a zero-byte file skips the loop and leaves
    /// an empty file that passes the check. FileMode.Create overwrites any existing file at that
    /// path.
    /// </summary>
    public async Task DownloadLargeFileInChunks(string token, string userId, string fileId, string savePath, long fileSize)
    {
        const long chunkSize = 10 * 1024 * 1024;
        long start = 0;
        string error = "";

        // Ensure the directory exists
        string? directory = Path.GetDirectoryName(savePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Request a buffer from the ArrayPool instead of 'new byte[]'
        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent((int)chunkSize);
        try
        {
            // Asynchronous disk I/O
            using (var fs = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                var drive = new OneDriveOperations(m_objTokenHandler, m_objLogger, m_CExeHandler);
                while (start < fileSize)
                {
                    // end is inclusive, and Math.Min clamps the last range to fileSize - 1.
                    long end = Math.Min(start + chunkSize - 1, fileSize - 1);

                    byte[] data = drive.GetBytesFromFile(userId, fileId, fileSize, start, end, ref error);

                    // A null or empty chunk aborts with the error text from GetBytesFromFile; the
                    // bytes written so far stay in the file.
                    if (data == null || data.Length == 0)
                    {
                        throw new Exception($"Download failed: {error}");
                    }

                    // Write the chunk
                    await fs.WriteAsync(data, 0, data.Length);

                    // The next range starts right after the inclusive end of this one.
                    start = end + 1;
                }

                // Final validation
                if (fs.Length != fileSize)
                {
                    // Raised when the chunks returned total more or fewer bytes than fileSize.
                    throw new Exception($"Incomplete download! Expected: {fileSize}, Got: {fs.Length}");
                }
            }
        }
        finally
        {
            // IMPORTANT: Return the buffer to the pool
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer, clearArray: false);
        }
    }
}
