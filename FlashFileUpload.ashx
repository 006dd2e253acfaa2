<%@ WebHandler Language="C#" Class="Flash.FlashFileUploadHandler" %>
