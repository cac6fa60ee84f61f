using System.Collections.Generic;
using FBC.Core;
using FBC.MiniJSON;
using Xunit;

namespace FBC.Tests
{
    public class DialogTests : FBCrossTest
    {
        [Fact]
        public void DialogsAnswerTheRedirectPairsAsJson()
        {
            FBCross client = LoggedIn("email");
            FBCrossResult request = null, noMessage = null, feed = null, unknown = null;

            client.AppRequest("Play with me", new[] { "100002", "100003" }, callBackAction: r => request = r);
            client.AppRequest(callBackAction: r => noMessage = r);
            client.FeedRequest(link: "http://localhost/game", callBackAction: r => feed = r);
            client.Dialog("unknown", new Dictionary<string, object> { ["redirect_uri"] = RedirectUrl }, r => unknown = r);

            Assert.Equal(FBCrossResult.RequestCompleteStatus.Success, request.RequestStatus);
            Dictionary<string, object> answer = (Dictionary<string, object>)Json.Deserialize(request.Text);
            Assert.True(answer.ContainsKey("request"));
            Assert.Equal(new object[] { "100002", "100003" }, (List<object>)answer["to"]);
            Assert.Equal(FBCrossResult.RequestCompleteStatus.Error, noMessage.RequestStatus);
            Assert.Contains("error_code", noMessage.error);
            Assert.Equal(FBCrossResult.RequestCompleteStatus.Success, feed.RequestStatus);
            Assert.Contains("post_id", feed.Text);
            Assert.Equal(FBCrossResult.RequestCompleteStatus.Error, unknown.RequestStatus);
        }
    }

    public class PermissionTests : FBCrossTest
    {
        [Fact]
        public void IsPermissionsGrantedMapsEachAskedName()
        {
            FBCross client = LoggedIn("email");
            Dictionary<string, bool> granted = null, loggedOut = new Dictionary<string, bool>();

            client.IsPermissionsGranted(new[] { "email", "user_friends" }, r => granted = r);
            client.LogOut();
            client.IsPermissionsGranted(new[] { "email" }, r => loggedOut = r);

            Assert.True(granted["email"]);
            Assert.False(granted["user_friends"]);
            Assert.Null(loggedOut);
        }

        [Fact]
        public void GetNewPermissionIfNotExistLogsInOnlyForAMissingPermission()
        {
            FBCross client = LoggedIn("email");
            FBCrossResult before = null, publish = null, post = null, declined = null, unanswered = null;

            client.GetNewPermissionIfNotExist("email", r => before = r);
            client.GetNewPermissionIfNotExist("publish_actions", r => publish = r);
            client.PostMessageOnMyWall("hello", callAction: r => post = r);
            client.GetNewPermissionIfNotExist("user_photos", r => declined = r);
            client.AccessToken = "unknown";
            client.GetNewPermissionIfNotExist("email", r => unanswered = r);

            Assert.Equal("Permission granted before", before.Text);
            Assert.Equal(FBCrossResult.RequestCompleteStatus.Success, publish.RequestStatus);
            Assert.Contains("access_token", publish.Text);
            Assert.Equal(FBCrossResult.RequestCompleteStatus.Success, post.RequestStatus);
            Assert.Equal(FBCrossResult.RequestCompleteStatus.Error, declined.RequestStatus);
            Assert.Equal("Permission not granted", declined.error);
            Assert.Equal("Permission check failed", unanswered.error);
        }
    }
}
