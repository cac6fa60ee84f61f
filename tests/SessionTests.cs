using System;
using System.Globalization;
using FBC.Core;
using FBC.StandIn;
using UnityEngine;
using Xunit;

namespace FBC.Tests
{
    [CollectionDefinition("FBCross")]
    public class FBCrossCollection : ICollectionFixture<FacebookFixture> { }

    /// <summary>
    /// The Facebook stand-in, started once for the collection, with the plugin pointed at it.
    /// </summary>
    public class FacebookFixture : IDisposable
    {
        readonly FacebookStandIn facebook = new FacebookStandIn();

        public FacebookFixture()
        {
            Environment.SetEnvironmentVariable("FBCROSS_FACEBOOK_URL", facebook.Start());
        }

        public void Dispose()
        {
            facebook.Stop();
        }
    }

    /// <summary>
    /// FBCross, PlayerPrefs and the helper are static: each test starts with no instance and no
    /// saved session.
    /// </summary>
    [Collection("FBCross")]
    public abstract class FBCrossTest : IDisposable
    {
        protected const string AppId = "1234";
        protected const string RedirectUrl = "http://localhost/fbcross";
        protected const string SessionKey = "FB_LoginInfo";

        protected FBCrossTest()
        {
            FBCross.Dispose();
            PlayerPrefs.DeleteKey(SessionKey);
        }

        public void Dispose()
        {
            FBCross.Dispose();
        }

        /// <summary>
        /// Init, then LogIn with these permissions; the plugin answers before LogIn returns.
        /// </summary>
        protected static FBCross LoggedIn(params string[] permissions)
        {
            FBCross client = FBCross.Init(AppId, RedirectUrl);
            FBCrossResult login = null;
            client.LogIn(permissions, r => login = r);
            Assert.Equal(FBCrossResult.RequestCompleteStatus.Success, login.RequestStatus);
            return client;
        }
    }

    public class SessionTests : FBCrossTest
    {
        [Fact]
        public void InitRestoresDropsAndClearsTheSavedSession()
        {
            DateTime expiry = new DateTime(2030, 1, 2, 3, 4, 5);
            string saved = AppId + "|token1|" + expiry.ToString(CultureInfo.InvariantCulture);
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");

            PlayerPrefs.SetString(SessionKey, saved);
            FBCross client = FBCross.Init(AppId, RedirectUrl);
            Assert.True(client.IsLoggedIn);
            Assert.Equal("token1", client.AccessToken);
            Assert.Equal(expiry, client.ExpiresIn);
            Assert.Same(client, FBCross.Init("other", RedirectUrl));

            client.LogOut();
            Assert.False(client.IsLoggedIn);
            Assert.Equal(string.Empty, PlayerPrefs.GetString(SessionKey));

            FBCross.Dispose();
            PlayerPrefs.SetString(SessionKey, saved);
            Assert.False(FBCross.Init("other", RedirectUrl).IsLoggedIn);
            Assert.Equal(string.Empty, PlayerPrefs.GetString(SessionKey));

            FBCross.Dispose();
            PlayerPrefs.SetString(SessionKey, saved);
            Assert.False(FBCross.Init(AppId, RedirectUrl, false).IsLoggedIn);
            Assert.Equal(string.Empty, PlayerPrefs.GetString(SessionKey));
        }

        [Fact]
        public void RequestWhileLoggedOutAnswersErrorAtOnce()
        {
            FBCrossResult answer = null;
            FBCross.Init(AppId, RedirectUrl).GetMyFacebookInfo(r => answer = r);

            Assert.Equal(FBCrossResult.RequestCompleteStatus.Error, answer.RequestStatus);
            Assert.Equal("First use LogIn() function", answer.error);
        }

        [Fact]
        public void LoginMessageThroughTheHelperKeepsItsTextWholeAndMalformedClearsTheSession()
        {
            FBCross client = FBCross.Init(AppId, RedirectUrl);
            GameObject helper = GameObject.Find(FBCross.helperGameObjectName);

            helper.SendMessage(FBCross.helperLoginCallBackFunction, "1|0|" + RedirectUrl + "?#access_token=token1&expires_in=3600&state=level|2");
            Assert.Equal("token1", client.AccessToken);

            helper.SendMessage(FBCross.helperLoginCallBackFunction, "not a message");

            Assert.False(client.IsLoggedIn);
            Assert.Equal(string.Empty, PlayerPrefs.GetString(SessionKey));
        }
    }
}
