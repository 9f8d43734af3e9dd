/*
 * Posts a planet question as JSON to the Nova service and passes the reply text to OnAnswer. Only
 * one request runs at a time: Ask first stops the previous coroutine and aborts its request.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Garrito.Universe {
// Asks the Nova guide service about a planet. GARRITO_NOVA_URL points the client at another service address.
public sealed class NativeNovaClient : MonoBehaviour {
    [Serializable] sealed class Question { public string planet, description, question; }
    [Serializable] sealed class Reply { public string answer; }
    /// <summary>
    /// When the variable is unset, the built-in address is used.
    /// </summary>
    static string Endpoint => Environment.GetEnvironmentVariable("GARRITO_NOVA_URL") ?? "https://universe.example/api/nova";
    public Action<string> OnAnswer;
    Coroutine asking;
    UnityWebRequest request;

    public void Ask(string planetTitle, string planetDescription, string question) {
        Stop();
        asking = StartCoroutine(Send(JsonUtility.ToJson(new Question { planet = planetTitle, description = planetDescription, question = question })));
    }

    public void Stop() {
        if(asking != null) StopCoroutine(asking);
        asking = null;
        // Stop can be called with nothing in flight because the request is null-checked.
        request?.Abort(); request?.Dispose(); request = null;
    }

    IEnumerator Send(string body) {
        request = UnityWebRequest.Post(Endpoint, body, "application/json");
        yield return request.SendWebRequest();
        string answer = request.result == UnityWebRequest.Result.Success ? JsonUtility.FromJson<Reply>(request.downloadHandler.text)?.answer : null;
        // A failed request or an empty answer becomes a fallback message that carries the
        // request's error, so every completed request reaches OnAnswer with some text.
        OnAnswer?.Invoke(string.IsNullOrEmpty(answer) ? "Nova сейчас не отвечает: " + request.error : answer);
        request.Dispose(); request = null; asking = null;
    }
}
}
