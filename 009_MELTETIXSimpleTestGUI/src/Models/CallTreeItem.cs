using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia.Controls;
using MELTETIX.SimpleTestGUI.Utilities;

namespace MELTETIX.SimpleTestGUI
{
    /// <summary>
    /// One node of the call tree: a project (no ParentId) or a call under it, with the call's
    /// texts and its last result as the server keeps them.
    /// </summary>
    public class CallTreeItem
    {
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("parent_id")] public string ParentId { get; set; }
        [JsonPropertyName("timeout")] public string Timeout { get; set; }
        [JsonPropertyName("source_dirs")] public string SourceDirs { get; set; }
        [JsonPropertyName("source_body")] public string SourceBody { get; set; }
        [JsonPropertyName("result_dirs")] public string ResultDirs { get; set; }
        [JsonPropertyName("result_body")] public string ResultBody { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; }
        [JsonPropertyName("duration")] public string Duration { get; set; }
        [JsonPropertyName("length")] public string Length { get; set; }
        [JsonIgnore] public string IntId => Id;
        [JsonIgnore] public bool IsSelected { get; set; }
        [JsonIgnore] public bool IsExpanded { get; set; }
        [JsonIgnore] public HistoryCallCollection History { get; } = new HistoryCallCollection();
    }

    /// <summary>Body of the calls-tree reply: {"items":[...]}.</summary>
    public class CallTreeWrapper
    {
        [JsonPropertyName("items")] public List<CallTreeItem> Items { get; set; }
    }

    /// <summary>
    /// History of one call; IsVisible turns true once it has been loaded from the server.
    /// </summary>
    public class HistoryCallCollection : ObservableCollection<HistoryCallItem>
    {
        public bool IsVisible { get; set; }

        public async Task LoadHistoryAsync(CallTreeItem call, Window owner)
        {
            var response = await HttpApiClientHelper.SendRequestAsync("call/history?id=" + call.Id, HttpMethod.Get);
            if (!string.IsNullOrEmpty(response?["error"]?.ToString()))
            {
                await LocalUtils.MessageBox(owner, "Chyba", response["error"].ToString(), MsBox.Avalonia.Enums.ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.Error);
                return;
            }
            Clear();
            if (!string.IsNullOrEmpty(response?["items"]?.ToString()))
                foreach (var item in JsonSerializer.Deserialize<HistoryCallData>(response.ToString())?.Items ?? new List<HistoryCallItem>())
                    Add(item);
            IsVisible = true;
        }
    }

    /// <summary>One history record of a call, as call/history lists it.</summary>
    public class HistoryCallItem
    {
        [JsonPropertyName("int_id")] public int IntId { get; set; }
        [JsonPropertyName("id")] public string Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("created")] public string Created { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; }
        [JsonPropertyName("method")] public string Method { get; set; }
        [JsonPropertyName("timeout")] public string Timeout { get; set; }
        [JsonPropertyName("source_dirs")] public string SourceDirs { get; set; } = "";
        [JsonPropertyName("source_body")] public string SourceBody { get; set; } = "";
        [JsonPropertyName("result_dirs")] public string ResultDirs { get; set; } = "";
        [JsonPropertyName("result_body")] public string ResultBody { get; set; } = "";
        [JsonPropertyName("status")] public string Status { get; set; }
        [JsonPropertyName("duration")] public string Duration { get; set; }
        [JsonPropertyName("length")] public string Length { get; set; }
        [JsonPropertyName("hash")] public string Hash { get; set; }
        /// <summary>The directives of the call (HistoryWindow hands them to the directives editor).</summary>
        [JsonIgnore] public string CmdDef => SourceDirs;
        /// <summary>The body of the call (HistoryWindow hands it to the source editor).</summary>
        [JsonIgnore] public string Json => SourceBody;
    }

    /// <summary>Body of the call/history reply: {"items":[...]}.</summary>
    public class HistoryCallData
    {
        [JsonPropertyName("items")] public List<HistoryCallItem> Items { get; set; }
    }
}
