using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FBC.Core;
using FBC.MiniJSON;
using UnityEngine;
using Xunit;

namespace FBC.Tests
{
    public class GraphTests : FBCrossTest
    {
        static Dictionary<string, object> Parse(FBCrossResult result)
        {
            Assert.Equal(FBCrossResult.RequestCompleteStatus.Success, result.RequestStatus);
            return (Dictionary<string, object>)Json.Deserialize(result.Text);
        }

        [Fact]
        public void LogInSavesTheSessionForThisApp()
        {
            PlayerPrefs.SetString(SessionKey, "otherApp|oldToken|" + DateTime.Now.ToString(CultureInfo.InvariantCulture));
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            FBCross client = FBCross.Init(AppId, RedirectUrl);
            FBCrossResult login = null;
            bool activeInCallback = false;

            client.LogIn(new[] { "email", "user_friends" }, r => { login = r; activeInCallback = client.IsLoginProcessActive; });

            Assert.Equal(FBCrossResult.RequestCompleteStatus.Success, login.RequestStatus);
            Assert.True(activeInCallback);
            Assert.False(client.IsLoginProcessActive);
            Assert.True(client.IsLoggedIn);
            Assert.InRange(client.ExpiresIn, DateTime.Now.AddSeconds(3500), DateTime.Now.AddSeconds(3600));
            Assert.Equal(AppId + "|" + client.AccessToken + "|" + client.ExpiresIn.ToString(CultureInfo.InvariantCulture), PlayerPrefs.GetString(SessionKey));

            Assert.Throws<NullReferenceException>(() => client.LogIn((string[])null));
            Assert.Throws<NullReferenceException>(() => client.LogIn(string.Empty));
        }

        [Fact]
        public void GraphReadsAnswerTheUserAndTheFriendsWhoPlay()
        {
            FBCross client = LoggedIn("email", "user_friends");
            FBCrossResult name = null, players = null;

            client.GetMyFacebookName(r => name = r);
            client.GetMyFacebookFriendGamePlayerList(r => players = r);

            Assert.Equal("Pat Player", Parse(name)["name"]);
            List<object> rows = (List<object>)Parse(players)["data"];
            Assert.Equal(new[] { "100002", "100004" }, rows.Select(row => ((Dictionary<string, object>)row)["uid"]));
        }

        [Fact]
        public void JsonKeepsDateStringsAsText()
        {
            Dictionary<string, object> post = (Dictionary<string, object>)Json.Deserialize("{\"created_time\":\"2014-01-02T03:04:05+0000\"}");
            Assert.Equal("2014-01-02T03:04:05+0000", post["created_time"]);
        }

        [Fact]
        public void ProfilePhotoAnswersPngBytes()
        {
            FBCrossResult photo = null;
            LoggedIn("email").GetMyFacebookPhoto(r => photo = r);

            Assert.Equal(FBCrossResult.RequestCompleteStatus.Success, photo.RequestStatus);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, photo.bytes.Take(4));
        }

        [Fact]
        public void WallPostsNeedPublishActionsAndSomethingToPost()
        {
            FBCross client = LoggedIn("email");
            FBCrossResult unauthorized = null, empty = null, photo = null, hashed = null;

            client.PostMessageOnMyWall("hello", callAction: r => unauthorized = r);
            client.PostMessageOnMyWall(null, callAction: r => empty = r);
            FBCross.Dispose();
            FBCross publisher = LoggedIn("publish_actions");
            publisher.PostPhotoOnMyWall(new byte[] { 1, 2, 3 }, r => photo = r, "a photo");
            publisher.PostMessageOnMyWall("Game night #1 & more", callAction: r => hashed = r);

            Assert.Equal(FBCrossResult.RequestCompleteStatus.Error, unauthorized.RequestStatus);
            Assert.Contains("\"code\":200", unauthorized.error);
            Assert.Equal("All Params can not NULL", empty.error);
            Assert.True(Parse(photo).ContainsKey("post_id"));
            Assert.True(Parse(hashed).ContainsKey("id"));
        }

        [Fact]
        public void UnknownTokenAnswersOAuthError()
        {
            FBCross client = FBCross.Init(AppId, RedirectUrl);
            client.AccessToken = "unknown";
            FBCrossResult answer = null;

            client.GetMyFacebookInfo(r => answer = r);

            Assert.Equal(FBCrossResult.RequestCompleteStatus.Error, answer.RequestStatus);
            Assert.Contains("\"code\":190", answer.error);
        }
    }
}
