/*
 * Fetches a file over HTTP, or reads a supplied stream, on a background thread, optionally
 * AES-decrypting it and computing SHA-256 of the resulting bytes. The constructor starts the
 * worker at once, and the worker fills the shared fields contents, hash and ok before setting
 * ready. The owner may poll progress and downloadComplete, and must call Update repeatedly so the
 * completion handler runs on the calling thread. Stop clears the handler, which ends the read loop
 * and prevents the callback.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using UnityEngine;

public class DownloadRequest
{
    /// <summary>
    /// If ok is false, data and hash cannot be relied on; hash may still be null.
    /// </summary>
    public delegate void CompleteHandler(bool ok, byte[] data, byte[] hash);

    public static string url = "http://downloads.example/download/";

    public DownloadRequest(string path, byte[] key, CompleteHandler completeHandler)
    {
        handler = completeHandler;
        StartDownload(path, null, key, completeHandler);
    }

    public DownloadRequest(Stream stream, byte[] key, CompleteHandler completeHandler)
    {
        handler = completeHandler;
        StartDownload(null, stream, key, completeHandler);
    }

    /// <summary>
    /// Counts raw bytes read from the source, including ciphertext but not the 16-byte IV; only the
    /// worker thread writes it.
    /// </summary>
    public int progress
    {
        get
        {
            return downloadedLength;
        }
    }

    /// <summary>
    /// Set as soon as the read loop ends, before ready, so it can be true slightly before the
    /// handler fires.
    /// </summary>
    public bool downloadComplete
    {
        get
        {
            return downloaded;
        }
    }

    private void StartDownload(string path, Stream incomingStream,
                              byte[] key, CompleteHandler completeHandler)
    {
        Thread thread = new Thread(() =>
        {
            MemoryStream responseStream = new MemoryStream();
            HttpWebResponse response = null;

            try
            {
                if (incomingStream == null)
                {
                    // The response is kept so that it can be closed on both the success path and
                    // the failure path.
                    HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(LoginServerRequest.url + "download/" + path);
                    response = (HttpWebResponse)request.GetResponse();
                    incomingStream = response.GetResponseStream();
                }

                SHA256 sha256 = SHA256.Create();

                byte[] responseBuffer = new byte[65536];
                int len;

                if (key == null)
                {
                    // Writing through this stream hashes each chunk on its way into
                    // responseStream, so the data is read only once.
                    CryptoStream cryptoStream = new CryptoStream(responseStream, sha256, CryptoStreamMode.Write);

                    // Ends at end of stream, or early once Stop or Update clears handler.
                    while (handler != null)
                    {
                        len = incomingStream.Read(responseBuffer, 0, responseBuffer.Length);
                        if (len == 0)
                            break;
                        cryptoStream.Write(responseBuffer, 0, len);
                        downloadedLength += len;
                    }

                    downloaded = true;

                    // The hash is final only after FlushFinalBlock.
                    cryptoStream.FlushFinalBlock();
                    hash = sha256.Hash;
                    cryptoStream.Close();

                    contents = responseStream.ToArray();
                }
                else
                {
                    // Encrypted input starts with a 16-byte IV, and the rest is ciphertext.
                    byte[] iv = new byte[16];
                    if (incomingStream.Read(iv, 0, iv.Length) != iv.Length)
                        throw new IOException("Missing encryption IV");

                    Aes aes = Aes.Create();
                    CryptoStream cryptoStream = new CryptoStream(responseStream, aes.CreateDecryptor(key, iv), CryptoStreamMode.Write);

                    while (handler != null)
                    {
                        len = incomingStream.Read(responseBuffer, 0, responseBuffer.Length);
                        if (len == 0)
                            break;
                        cryptoStream.Write(responseBuffer, 0, len);
                        downloadedLength += len;
                    }

                    downloaded = true;

                    // Closing flushes the final block into responseStream, so contents is read
                    // only after this.
                    cryptoStream.Close();

                    contents = responseStream.ToArray();

                    // The hash covers the decrypted bytes, just as the other branch hashes the
                    // bytes as received.
                    hash = SHA256.Create().ComputeHash(contents);
                }
                incomingStream.Close();
                if (response != null)
                    response.Close();
                responseStream.Close();

                // ready is set last, after ok, contents and hash have been assigned.
                ok = true;
                downloaded = true;
                ready = true;
            }
            catch (Exception e)
            {
                Debug.Log(e.ToString ());
                if (response != null)
                    response.Close();
                responseStream.Close();

                // Failures are still delivered, because ready lets Update call the handler with ok
                // false.
                ok = false;
                downloaded = true;
                ready = true;
            }
        });
        thread.Start();
    }

    /// <summary>
    /// The first call after ready invokes the handler and then clears it, so the result is
    /// delivered at most once.
    /// </summary>
    public void Update()
    {
        if (ready && handler != null)
        {
            handler(ok, contents, hash);
            // Clear out the data to free up memory
            contents = null;
            handler = null;
        }
    }

    /// <summary>
    /// The worker thread is not aborted; it only leaves its read loop at the next check.
    /// </summary>
    public void Stop()
    {
        handler = null;
    }

    private int downloadedLength = 0;
    private bool ready = false;
    private bool downloaded = false;
    private bool ok = false;
    private byte[] contents = new byte[0];
    private byte[] hash = null;
    private CompleteHandler handler = null;
}
