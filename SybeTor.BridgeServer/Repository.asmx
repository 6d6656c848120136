<%@ WebService Language="C#" Class="SybeTor.BridgeServer.Repository" %>
