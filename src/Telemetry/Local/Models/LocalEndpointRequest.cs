/*
 * Holds one request's route, optional form values and optional access token, with value equality
 * over the route and the values only.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrabeRex.Model.Telemetry.Local.Models;
public class LocalEndpointRequest
{
    /// <summary>
    /// Route to send request to.
    /// </summary>
    public string Route { get; }

    /// <summary>
    /// Access token copied in url.
    /// </summary>
    public string? AccessToken { get; }

    /// <summary>
    /// Dictionary with key value pairs for sending for POST-Values.
    /// </summary>
    public Dictionary<string, string>? Values { get; }

    public LocalEndpointRequest(string route, Dictionary<string, string>? values, string? accessToken = null)
    {
        Route = route;
        Values = values;
        AccessToken = accessToken;
    }

    public override bool Equals(Object? obj)
    {
        LocalEndpointRequest? localEndpointRequest = obj as LocalEndpointRequest;
        if (localEndpointRequest == null) return false;

        // Values match when both are null, or when both have the same key count and every key maps
        // to an equal string in the other. Key order is ignored, a null dictionary never equals an
        // empty one, and AccessToken takes no part.
        bool valuesEquals = Values != null && localEndpointRequest.Values != null
                ? Values.Keys.Count == localEndpointRequest.Values.Keys.Count &&
                  Values.Keys.All(k => localEndpointRequest.Values.ContainsKey(k) && string.Equals(Values[k], localEndpointRequest.Values[k]))
            : Values == null && localEndpointRequest.Values == null;
        bool routeEquals = string.Equals(Route, localEndpointRequest.Route);

        return valuesEquals && routeEquals;
    }

    public override int GetHashCode()
    {
        int hash = 13;
        // Only Route and the value count feed the hash, so requests that Equals treats as equal
        // always hash alike; a null or whitespace route is skipped.
        if (!string.IsNullOrWhiteSpace(Route)) hash = hash * 7 + Route.GetHashCode();
        if (Values != null) hash = hash * 7 + Values.Count;

        return hash;
    }
}
