// The host's part: what Unity and a game script do, with Facebook stood in on loopback.
using System;
using FBC.Core;
using FBC.StandIn;

FacebookStandIn facebook = new FacebookStandIn();
Environment.SetEnvironmentVariable("FBCROSS_FACEBOOK_URL", facebook.Start());

void Print(string call, FBCrossResult result)
{
    string answer = result.bytes != null ? result.bytes.Length + " bytes" : result.Text ?? result.error;
    Console.WriteLine(call + ": " + result.RequestStatus + " " + answer);
}

FBCross client = FBCross.Init("1234", "http://localhost/fbcross");
client.LogIn(new[] { "email", "user_friends" }, r => Print("LogIn", r));
client.GetMyFacebookInfo(r => Print("GetMyFacebookInfo", r));
client.GetMyFacebookPhoto(r => Print("GetMyFacebookPhoto", r));
client.PostMessageOnMyWall("Hello from FBCross", callAction: r => Print("PostMessageOnMyWall", r));

facebook.Stop();
