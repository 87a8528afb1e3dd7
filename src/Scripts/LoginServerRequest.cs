/*
 * Posts the name and password as form fields to url plus path on a background thread, then parses
 * the JSON answer; if any step fails, the error is logged and an answer with result false and a
 * message is used instead. The owner must call Update each frame. Once the thread has finished,
 * Update hands the answer to the handler on the owner's thread, and does so only once. After Stop,
 * a late answer is dropped.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using UnityEngine;

public class LoginServerRequest
{
    public delegate void ResponseHandler(SimpleJSON.JSONNode response);

    /// <summary>
    /// Read when a request is built, so changing it affects only requests made later.
    /// </summary>
    public static string url = "http://downloads.example/";

    public LoginServerRequest(string path, string username, string password, ResponseHandler responseHandler)
    {
        handler = responseHandler;
        Dictionary<string, string> fields = new Dictionary<string, string>();
        if (username != null)
            fields["username"] = username;
        if (password != null)
            fields["password"] = password;
        string address = url + path;

        Thread thread = new Thread(() =>
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage answer = client.PostAsync(address, new FormUrlEncodedContent(fields)).Result;
                    response = SimpleJSON.JSONNode.Parse(answer.Content.ReadAsStringAsync().Result);
                }
            }
            catch (Exception e)
            {
                Debug.Log(e.ToString());
                response = SimpleJSON.JSONNode.Parse("{\"result\": false, \"message\": \"Unable to contact server.\"}");
            }
            ready = true;
        });
        thread.Start();
    }

    public void Update()
    {
        if (ready && handler != null)
        {
            ResponseHandler current = handler;
            // The handler is cleared before it runs, so later Update calls never deliver the same
            // answer twice.
            handler = null;
            current(response);
        }
    }

    public void Stop()
    {
        handler = null;
    }

    private bool ready = false;
    private SimpleJSON.JSONNode response = null;
    private ResponseHandler handler = null;
}
