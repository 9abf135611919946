using System.Text.Json;
using System.Text.RegularExpressions;
using ZenroTec.ConnectionFile;
using ZenroTec.Protocol;
using ZenroTec.Viewer.ViewModels;

namespace ZenroTec.Viewer.Tests;

/// <summary>
/// Sign-in by e-mail code and the cloud library as App drives them for the picker (ViewerConnectionCodeClient),
/// against the stand-in portal and a connection code of the running Linux agent.
/// </summary>
[Collection(ViewerMachineCollection.Name)]
public sealed class CloudLibraryTests(ViewerMachine machine)
{
    [Fact]
    public async Task Signed_in_viewer_files_a_code_in_folders_edits_launches_and_removes_it_then_signs_out()
    {
        var accessCode = await machine.IssueAccessCodeAsync("Склад");
        var client = new ViewerConnectionCodeClient(ViewerMachine.PortalBaseUrl);

        var sent = await client.SendViewerAuthCodeAsync(" Operator@Example.com ");
        Assert.True(sent.Ok, sent.ErrorCode);
        var verified = await client.VerifyViewerAuthCodeAsync(sent.Email, await ReadSignInCodeAsync(sent.Email));
        Assert.True(verified.Ok, verified.ErrorCode);
        var token = verified.ViewerAuthToken;

        var office = await client.CreateViewerLibraryFolderAsync(new() { ViewerAuthToken = token, Name = "Офис" });
        var floor = await client.CreateViewerLibraryFolderAsync(new() { ViewerAuthToken = token, ParentFolderId = office.FolderId, Name = "Этаж 2" });
        var saved = await client.CreateViewerLibrarySavedConnectionAsync(new() { ViewerAuthToken = token, AccessCode = accessCode, DisplayName = "Склад", TargetFolderId = floor.FolderId });
        Assert.True(saved.Ok, saved.ErrorCode);
        Assert.True((await client.RenameViewerLibraryItemAsync(new() { ViewerAuthToken = token, OnlineItemId = saved.OnlineItemId, Name = "Склад №1" })).Ok);
        Assert.True((await client.SetViewerLibraryFavoriteAsync(new() { ViewerAuthToken = token, OnlineItemId = saved.OnlineItemId, IsFavorite = true })).Ok);
        Assert.True((await client.SetViewerLibraryIconAsync(new() { ViewerAuthToken = token, OnlineItemId = saved.OnlineItemId, IconId = ConnectionIconId.Server, IconColorId = ConnectionIconColorId.Teal })).Ok);

        var list = await client.ListViewerLibraryAsync(token);
        Assert.True(list.Ok, list.ErrorCode);
        Assert.Equal(1, Assert.Single(list.Folders, folder => folder.Id == floor.FolderId).Depth);
        var row = new ViewerOnlineConnectionItem(Assert.Single(list.Items));
        Assert.Equal(("Склад №1", floor.FolderId, true, true), (row.DisplayName, row.FolderId, row.IsFavorite, row.IsOnline == true));
        Assert.Equal((ConnectionIconId.Server, ConnectionIconColorId.Teal, "rdp"), (row.IconId, row.IconColorId, row.LaunchMode));
        Assert.True(row.CanMove && row.CanDelete);
        Assert.True(Assert.Single(list.Workspaces).IsSelected);

        // Deleting the upper folder takes its subfolder; the connection stays, outside every folder.
        Assert.True((await client.DeleteViewerLibraryFolderAsync(new() { ViewerAuthToken = token, FolderId = office.FolderId })).Ok);
        list = await client.ListViewerLibraryAsync(token);
        Assert.Empty(list.Folders);
        Assert.Null(new ViewerOnlineConnectionItem(Assert.Single(list.Items)).FolderId);

        var launch = await client.LaunchViewerLibraryItemAsync(new() { ViewerAuthToken = token, OnlineItemId = saved.OnlineItemId });
        Assert.True(launch.Ok, launch.ErrorCode + " " + launch.Message);
        Assert.Equal(machine.AgentId, JsonSerializer.Deserialize<ConnectionProfile>(launch.ProfileJson)!.TargetAgentId);

        Assert.True((await client.DeleteViewerLibraryItemAsync(new() { ViewerAuthToken = token, OnlineItemId = saved.OnlineItemId })).Ok);
        Assert.Empty((await client.ListViewerLibraryAsync(token)).Items);
        await client.LogoutViewerAuthTokenAsync(token);
        Assert.Equal(ViewerLibraryErrorCodes.ViewerAuthInvalid, (await client.ListViewerLibraryAsync(token)).ErrorCode);
    }

    [Fact]
    public async Task Library_refusals_reach_the_picker_as_codes_and_an_unreachable_portal_as_portal_unreachable()
    {
        var client = new ViewerConnectionCodeClient(ViewerMachine.PortalBaseUrl);
        var sent = await client.SendViewerAuthCodeAsync("refusals@example.com");
        var wrong = await client.VerifyViewerAuthCodeAsync(sent.Email, "000000x");
        Assert.Equal(("invalid_code", ""), (wrong.ErrorCode, wrong.ViewerAuthToken));
        var token = (await client.VerifyViewerAuthCodeAsync(sent.Email, await ReadSignInCodeAsync(sent.Email))).ViewerAuthToken;

        var unknownCode = await client.CreateViewerLibrarySavedConnectionAsync(new() { ViewerAuthToken = token, AccessCode = "100 200 300" });
        var badIcon = await client.SetViewerLibraryIconAsync(new() { ViewerAuthToken = token, OnlineItemId = "nope", IconId = ConnectionIconId.Tv });
        var noFolder = await client.CreateViewerLibraryFolderAsync(new() { ViewerAuthToken = token, ParentFolderId = "nope", Name = "x" });
        var signedOut = await client.AssignViewerLibraryFolderAsync(new() { ViewerAuthToken = "stale", OnlineItemId = "x" });
        Assert.Equal(
            ["invalid_code", ViewerLibraryErrorCodes.ItemNotFound, ViewerLibraryErrorCodes.FolderNotFound, ViewerLibraryErrorCodes.ViewerAuthInvalid],
            new[] { unknownCode, badIcon, noFolder, signedOut }.Select(response => response.ErrorCode));
        Assert.DoesNotContain(true, new[] { unknownCode, badIcon, noFolder, signedOut }.Select(response => response.Ok));

        var offline = new ViewerConnectionCodeClient("http://127.0.0.1:1");
        Assert.Equal("portal_unreachable", (await offline.CreateViewerLibraryFolderAsync(new() { ViewerAuthToken = token, Name = "x" })).ErrorCode);
        Assert.Equal("portal_unreachable", (await offline.ListViewerLibraryAsync(token)).ErrorCode);
    }

    /// <summary>The sign-in stand-in writes the one-time code to its log instead of mailing it.</summary>
    private async Task<string> ReadSignInCodeAsync(string email)
    {
        var pattern = new Regex(@"Viewer sign-in: code (\d+) for " + Regex.Escape(email));
        for (var attempt = 0; attempt < 50; attempt++)
        {
            using (var stream = new FileStream(machine.StandInLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                var matches = pattern.Matches(await reader.ReadToEndAsync());
                if (matches.Count > 0)
                    return matches[^1].Groups[1].Value;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException("No sign-in code for " + email + " in the stand-in's log.");
    }
}
