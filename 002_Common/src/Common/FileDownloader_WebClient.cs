/*
 * Starts a WebClient download of a URL straight into a file and returns at once; the caller's
 * handlers receive the client's progress and completion events.
 */
using System;
using System.Net;
using System.ComponentModel;

namespace Common
{
    static class FileDownloader_WebClient
    {
        public static void StartAsync(string url, string targetFile,
            AsyncCompletedEventHandler downloadCompleted,
            DownloadProgressChangedEventHandler downloadPCEHandler)
        {
            DownloadFileAsync(url, targetFile, downloadCompleted, downloadPCEHandler);
        }

        private static void DownloadFileAsync(string uri, string savePath,
            AsyncCompletedEventHandler downloadFileCompleted,
            DownloadProgressChangedEventHandler downloadPCEHandler)
        {
            var webClient = new WebClient();

            webClient.DownloadFileCompleted += downloadFileCompleted;

            webClient.DownloadProgressChanged += downloadPCEHandler;

            // Releative path is Really unstable, use absolute url;
            webClient.DownloadFileAsync(new Uri(uri), savePath);
            
        }
    }
}
