/*
 * A Facebook client for Unity that works through one shared instance made by Init. Public calls
 * build Graph API or mobile dialog URLs, store the caller's callback in an ActionManager under a
 * string key, and hand the URL and key to FBCrossNative together with the helper object and method
 * names. The native side answers later through FBCrossHelper, which passes status, text and key to
 * CallResponseComplete, CallDialogResponseComplete or CallResponseLoginComplete. Each of these
 * pops the callback by its key and wraps the text in an FBCrossResult. Login takes the access
 * token and expiry from the redirect query and keeps them in PlayerPrefs. URLs built from
 * parameter dictionaries carry that token.
 */
using FBC.MiniJSON;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace FBC.Core
{
    public class FBCross
    {
        /// <summary>
        /// These names go to the native layer as the target object and method names of its replies,
        /// so they must match the GameObject created in Init and the methods of FBCrossHelper.
        /// </summary>
        public const string helperGameObjectName = "FacebookCrossHelper";
        public const string helperCallBackFunction = "CallResponseComplete";
        public const string helperLoginCallBackFunction = "CallResponseLoginComplete";
        public const string helperDialogCallBackFunction = "CallDialogResponseComplete";

        const string facebookApiUrl = "https://graph.facebook.com/";
        const string facebookMobileDialogUrl = "https://m.facebook.com";
        /// <summary>
        /// PlayerPrefs key that holds the saved session as appId|token|expiry, written by
        /// SaveLogInInfo.
        /// </summary>
        const string facebookPlayerPrefsDataKey = "FB_LoginInfo";

        string redirectUri = string.Empty;
        string facebookAppId = string.Empty;
        string accessToken = string.Empty;
        /// <summary>
        /// Holds the default DateTime until a login reply with expires_in, or a loaded session,
        /// sets it. LogOut resets it to the default.
        /// </summary>
        DateTime expiresIn;
        /// <summary>
        /// True from LogIn until the login reply has been handled, and still true while the login
        /// callback runs.
        /// </summary>
        bool isLoginProcessActive = false;
        bool isShowErrorOnLog = true;

        /// <summary>
        /// Used by FacebookDialogUrl, so changing it moves every dialog and the login URL to that
        /// path.
        /// </summary>
        string dialogVersion = "v2.2";

        /// <summary>
        /// Set by Init and cleared by Dispose. CurrentInstance and the helper's replies reach the
        /// client through it.
        /// </summary>
        static FBCross instance;

        ActionManager actionManager;

        #region Getter Setter
        public bool IsLoginProcessActive
        {
            get { return isLoginProcessActive; }
        }

        public string RedirectUrl
        {
            set { redirectUri = value; }
        }

        public bool IsLoggedIn
        {
            // Only the token's presence counts. ExpiresIn is not checked, so a token whose expiry
            // has passed still reads as logged in.
            get { return !string.IsNullOrEmpty(accessToken); }
        }

        public static bool IsInit
        {
            get { return instance != null; }
        }

        public static FBCross CurrentInstance
        {
            get
            {
                if (instance == null)
                {
                    throw new Exception("First Call Init Function");
                }

                return instance;
            }
        }

        public bool IsShowErrorOnLog
        {
            get { return isShowErrorOnLog; }
            set { isShowErrorOnLog = value; }
        }

        public string FacebookAppId
        {
            set { facebookAppId = value; }
        }

        public string AccessToken
        {
            get { return accessToken; }
            // Setting the token here makes IsLoggedIn true but neither saves it nor changes
            // ExpiresIn.
            set { accessToken = value; }
        }

        public DateTime ExpiresIn
        {
            get { return expiresIn; }
        }

        public string DialogVersion
        {
            get { return dialogVersion; }
            set { dialogVersion = value; }
        }

        string FacebookDialogUrl
        {
            get { return string.Format("{0}/{1}/dialog/", facebookMobileDialogUrl, dialogVersion); }
        }
        #endregion

        /// <summary>
        /// Private, so Init is the only way to get an instance.
        /// </summary>
        FBCross() { }

        #region Public
        /// <summary>
        /// The arguments are checked and used only on the first call; later calls return the
        /// existing instance and ignore them. The helper GameObject is created here so that native
        /// replies have a receiver.
        /// </summary>
        public static FBCross Init(string facebookAppId, string redirectUrl, bool isLoadExistingSession = true)
        {
            if (instance == null)
            {
                if (string.IsNullOrEmpty(facebookAppId))
                {
                    throw new ArgumentException("facebookAppId can not Null or Empty");
                }

                if (string.IsNullOrEmpty(redirectUrl))
                {
                    throw new ArgumentException("redirectUrl can not Null or Empty");
                }

                instance = new FBCross();
                instance.facebookAppId = facebookAppId;
                instance.redirectUri = redirectUrl;
                instance.actionManager = new ActionManager();
                new GameObject(helperGameObjectName).AddComponent<FBCrossHelper>();

                // LoadLogInInfo overwrites facebookAppId with the saved id, so a session saved for
                // another app is dropped and the given id is put back. For example, a saved
                // "111|T|..." with Init("222", ...) logs out and keeps 222. With nothing saved,
                // the id stays as given.
                if (isLoadExistingSession)
                {
                    instance.LoadLogInInfo();
                    if (instance.facebookAppId != facebookAppId)
                    {
                        instance.LogOut();
                        instance.facebookAppId = facebookAppId;
                    }
                }
                else
                {
                    // Starting fresh also deletes any saved session, so a later run cannot load
                    // it.
                    instance.LogOut();
                }

                return instance;
            }
            else
            {
                return instance;
            }
        }

        public static void Dispose()
        {
            // Only the reference is cleared and the helper GameObject stays. After this,
            // CurrentInstance throws until Init runs again.
            instance = null;
        }

        public void LogOut()
        {
            // Memory and the saved key are cleared together, so neither IsLoggedIn nor a later
            // LoadLogInInfo sees the old session.
            accessToken = string.Empty;
            expiresIn = new DateTime();
            PlayerPrefs.DeleteKey(facebookPlayerPrefsDataKey);
        }

        /// <summary>
        /// CombineFunctionAndParams adds an access_token entry to the dictionary passed in, so that
        /// dictionary must not already hold one.
        /// </summary>
        public void RequestGet(string function, Dictionary<string, object> parametres, Action<FBCrossResult> callBackAction = null, int timeOut = 10)
        {
            RequestGetCross(CombineFunctionAndParams(facebookApiUrl, function, parametres), callBackAction, timeOut);
        }

        /// <summary>
        /// The path and query are appended to the Graph API base as given. No access token is
        /// added, so the caller includes one if it is needed.
        /// </summary>
        public void RequestGet(string requestUrl, Action<FBCrossResult> callBackAction = null, int timeOut = 10)
        {
            RequestGetCross(string.Format("{0}{1}", facebookApiUrl, requestUrl), callBackAction, timeOut);
        }

        public void RequestPost(string requestUrl, Action<FBCrossResult> callBackAction = null, byte[] byteData = null, int timeOut = 10)
        {
            RequestPostCross(string.Format("{0}{1}", facebookApiUrl, requestUrl), callBackAction, byteData, timeOut);
        }

        /// <summary>
        /// As with the GET overload, the dictionary passed in gains an access_token entry and must
        /// not already hold one.
        /// </summary>
        public void RequestPost(string function, Dictionary<string, object> parametres, Action<FBCrossResult> callBackAction = null, byte[] byteData = null, int timeOut = 10)
        {
            RequestPostCross(CombineFunctionAndParams(facebookApiUrl, function, parametres) , callBackAction, byteData, timeOut);
        }

        void RequestPostCross(string url, Action<FBCrossResult> callBackAction, byte[] byteData, int timeOut)
        {
            // The callback is stored before the login check, so the error below and the native
            // reply both deliver through the same key. With no callback the key is empty and
            // nothing is delivered.
            string actionStr = actionManager.PushAction(callBackAction);

            // Same test as IsLoggedIn.
            if (string.IsNullOrEmpty(accessToken))
            {
                CallResponseComplete(FBCrossResult.RequestCompleteStatus.Error, "First use LogIn() function", actionStr);
                return;
            }

            // The reply returns to the helper's CallResponseComplete with actionStr as its key.
            FBCrossNative.RequestPost(url, byteData, timeOut, helperGameObjectName, helperCallBackFunction, actionStr);
        }

        void RequestGetCross(string url, Action<FBCrossResult> callBackAction, int timeOut)
        {
            string actionStr = actionManager.PushAction(callBackAction);

            if (!IsLoggedIn)
            {
                CallResponseComplete(FBCrossResult.RequestCompleteStatus.Error, "First use LogIn() function", actionStr);
                return;
            }

            FBCrossNative.RequestGet(url, timeOut, helperGameObjectName, helperCallBackFunction, actionStr);
        }

        /// <summary>
        /// There is no login check here because the public callers check first. The reply goes to
        /// the dialog callback, which turns its query into JSON.
        /// </summary>
        void Dialog(string method = "", Dictionary<string, object> param = null, string callBackActionStr = "")
        {
            FBCrossNative.ShowDialog(CombineFunctionAndParams(FacebookDialogUrl, method, param), helperGameObjectName, helperDialogCallBackFunction, callBackActionStr);
        }

        public void LogIn(string[] permissionArray, Action<FBCrossResult> callBackAction = null)
        {
            if (permissionArray == null)
            {
                throw new NullReferenceException("Permission Array can not NULL");
            }

            // An empty array joins to an empty string, which the string overload rejects.
            LogIn(string.Join(",", permissionArray), callBackAction);
        }

        public void LogIn(string permissions, Action<FBCrossResult> callBackAction = null)
        {
            if (string.IsNullOrEmpty(permissions))
            {
                throw new NullReferenceException("Permissions can not NULL or Empty");
            }

            // The key travels with the login URL. The reply goes to CallResponseLoginComplete,
            // which stores the token before delivering to this callback.
            string actionStr = actionManager.PushAction(callBackAction);
            // Cleared at the end of CallResponseLoginComplete.
            isLoginProcessActive = true;
            FBCrossNative.ShowDialog(GetFacebookLoginUrl(permissions), helperGameObjectName, helperLoginCallBackFunction, actionStr);
        }

        public void Dialog(string method = "", Dictionary<string, object> param = null, Action<FBCrossResult> callBackAction = null)
        {
            string actionStr = actionManager.PushAction(callBackAction);

            if (!IsLoggedIn)
            {
                CallResponseComplete(FBCrossResult.RequestCompleteStatus.Error, "First use LogIn() function", actionStr);
                return;
            }

            // Calls the private overload with the key already pushed above, so the callback is not
            // stored twice.
            this.Dialog(method, param, actionStr);
        }

        void GameGroupCreate(string name, string description, string privacy, Action<FBCrossResult> callBackAction)
        {
            string actionStr = actionManager.PushAction(callBackAction);

            if (!IsLoggedIn)
            {
                CallResponseComplete(FBCrossResult.RequestCompleteStatus.Error, "First use LogIn() function", actionStr);
                return;
            }

            Dictionary<string, object> param = new Dictionary<string, object>();
            param["redirect_uri"] = redirectUri;

            if (!string.IsNullOrEmpty(name))
            {
                param["name"] = name;
            }

            if (!string.IsNullOrEmpty(description))
            {
                param["description"] = description;
            }

            if (!string.IsNullOrEmpty(privacy))
            {
                param["privacy"] = privacy;
            }
        }
        #endregion

        #region Get Post Result
        /// <summary>
        /// The callback is popped first, so each key is answered once. When none is stored (a null
        /// callback or an unknown key), the result is dropped, and even an Error is then not
        /// logged.
        /// </summary>
        internal void CallResponseComplete(int resultTypeInt, string result, string callBackKey)
        {
            Action<FBCrossResult> callback = actionManager.PopAction(callBackKey);
            if (callback == null)
            {
                return;
            }

            FBCrossResult r = new FBCrossResult();

            // Status values other than Error and Success match no case, so the callback is removed
            // without being called.
            switch ((FBCrossResult.RequestCompleteStatus)resultTypeInt)
            {
                case FBCrossResult.RequestCompleteStatus.Error:
                    if (isShowErrorOnLog)
                    {
                        Debug.LogError(result);
                    }
                    r.error = result;
                    r.requestStatus = FBCrossResult.RequestCompleteStatus.Error;
                    callback(r);
                    break;

                case FBCrossResult.RequestCompleteStatus.Success:
                    // Success text is tried as Base64 first. Text that decodes fills bytes;
                    // anything else, such as JSON, whose braces are not Base64 characters, goes to
                    // stringResult. Only one of the two is set.
                    try
                    {
                        r.bytes = Convert.FromBase64String(result);
                    }
                    catch (System.Exception)
                    {
                        r.stringResult = result;
                    }
                    r.requestStatus = FBCrossResult.RequestCompleteStatus.Success;
                    callback(r);
                    break;
            }
        }

        internal void CallDialogResponseComplete(int resultTypeInt, string result, string callBackKey)
        {
            // Error markers anywhere in the text force status Error, whatever status was reported.
            if (result.Contains("error_code") || result.Contains("error_msg"))
            {
                resultTypeInt = (int)FBCrossResult.RequestCompleteStatus.Error;
            }

            // Query pairs become JSON through DictionaryToJson. Parsing returns null only after an
            // exception, and then the raw text is delivered. Text without any pairs still
            // serializes to an empty object rather than falling back to the raw text.
            Dictionary<string, string> resultDic = UrlQueryToDictionary(result);
            string resultJson = string.Empty;
            if (resultDic != null)
            {
                resultJson = DictionaryToJson(resultDic);
            }

            CallResponseComplete(resultTypeInt, string.IsNullOrEmpty(resultJson) ? result : resultJson, callBackKey);
        }

        /// <summary>
        /// Enum overload, used for replies produced here, such as the not-logged-in errors.
        /// </summary>
        internal void CallResponseComplete(FBCrossResult.RequestCompleteStatus resultType, string result, string callBackKey)
        {
            this.CallResponseComplete((int)resultType, result, callBackKey);
        }

        internal void CallResponseLoginComplete(int resultTypeInt, string result, string callBackKey)
        {
            // Only status Success with no error markers counts as a login. Anything else clears
            // the stored session.
            if (!result.Contains("error_code") && !result.Contains("error_msg") && resultTypeInt == (int)FBCrossResult.RequestCompleteStatus.Success)
            {
                // The '#' stays in the key because the key group stops only at '&' and '='. For
                // example, "...?#access_token=AB&expires_in=60" yields a token of AB and an expiry
                // 60 seconds from now.
                Dictionary<string, string> parsedQuery = UrlQueryToDictionary(result);

                if (parsedQuery.ContainsKey("#access_token"))
                {
                    accessToken = parsedQuery["#access_token"];
                }

                if (parsedQuery.ContainsKey("expires_in"))
                {
                    expiresIn = DateTime.Now.AddSeconds(double.Parse(parsedQuery["expires_in"]));
                }

                // Saved with the current facebookAppId, so that Init can tell which app the
                // session belongs to.
                SaveLogInInfo();
            }
            else
            {
                this.LogOut();
            }

            // The same text is then delivered as a dialog reply, so the callback receives the
            // parsed query as JSON. The flag below is cleared only after that callback returns.
            CallDialogResponseComplete(resultTypeInt, result, callBackKey);
            isLoginProcessActive = false;
        }
        #endregion

        #region Util
        Dictionary<string, string> UrlQueryToDictionary(string uri)
        {
            try
            {
                // Group 2 is the key and group 3 the value. The value stops at '#', '&' or '=', so
                // a fragment after a value is not included in it. Both parts are unescaped.
                MatchCollection mc = Regex.Matches(uri, @"[\?&](([^&=]+)=([^&=#]*))", RegexOptions.Compiled);
                Dictionary<string, string> resultDict = new Dictionary<string, string>(mc.Count);
                foreach (Match m in mc)
                {
                    // A repeated key makes Add throw; the exception is caught below and the method
                    // returns null.
                    resultDict.Add(Uri.UnescapeDataString(m.Groups[2].Value), Uri.UnescapeDataString(m.Groups[3].Value));
                }
                return resultDict;
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogException(exception);
            }

            return null;
        }

        /// <summary>
        /// Keys of the form name[...] are gathered into arrays and other keys stay at the root. For
        /// example, {to[0]:a, to[1]:b, id:5} gives id "5" and an array to holding a and b. Every
        /// value stays a string.
        /// </summary>
        string DictionaryToJson(Dictionary<string, string> dictionary)
        {
            Dictionary<string, object> rootDic = new Dictionary<string, object>();
            Dictionary<string, List<object>> dicList = new Dictionary<string, List<object>>();

            foreach (KeyValuePair<string, string> i in dictionary)
            {
                string key = this.GetStringUntil(i.Key, "[");
                if (!string.IsNullOrEmpty(key))
                {
                    if (dicList.ContainsKey(key))
                    {
                        dicList[key].Add(i.Value);
                    }
                    else
                    {
                        List<object> list = new List<object>();
                        list.Add(i.Value);
                        dicList.Add(key, list);
                    }
                }
                else
                {
                    rootDic.Add(i.Key, i.Value);
                }
            }

            foreach (KeyValuePair<string, List<object>> i in dicList)
            {
                rootDic.Add(i.Key, i.Value);
            }

            return Json.Serialize(rootDic);
        }

        /// <summary>
        /// Returns the text before the first separator, or an empty string when the separator is
        /// absent or comes first. For example, GetStringUntil("to[0]", "[") is "to", while for
        /// "[x]" or "id" it is "".
        /// </summary>
        string GetStringUntil(string s, string seperater)
        {
            int n = s.IndexOf(seperater);
            if (n > 0)
            {
                return s.Substring(0, n);
            }
            return "";
        }

        /// <summary>
        /// Loads only a value that splits into exactly three parts. A missing key reads as an empty
        /// string, which splits into one part and leaves all fields unchanged.
        /// </summary>
        public void LoadLogInInfo()
        {
            string[] loginData = PlayerPrefs.GetString(facebookPlayerPrefsDataKey).Split('|');
            if (loginData != null && loginData.Length == 3)
            {
                facebookAppId = loginData[0];
                accessToken = loginData[1];
                // Parse and the ToString in SaveLogInInfo both use the invariant culture, so the
                // saved text reads back whatever the device's culture is now.
                expiresIn = DateTime.Parse(loginData[2], CultureInfo.InvariantCulture);
            }
        }

        void SaveLogInInfo()
        {
            // Fields are joined by '|' in the order LoadLogInInfo reads them back.
            string saveStr = string.Format("{0}|{1}|{2}", facebookAppId, accessToken, expiresIn.ToString(CultureInfo.InvariantCulture));
            PlayerPrefs.SetString(facebookPlayerPrefsDataKey, saveStr);
            PlayerPrefs.Save();
        }

        string GetFacebookLoginUrl(string permissions)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("client_id", facebookAppId);
            param.Add("redirect_uri", redirectUri);
            param.Add("display", "popup");
            param.Add("response_type", "token");
            param.Add("scope", permissions);
            if (IsLoggedIn)
            {
                param.Add("auth_type", "rerequest");
            }

            return this.CombineFunctionAndParams(string.Format("{0}oauth", FacebookDialogUrl), string.Empty, param);
        }

        /// <summary>
        /// Values are escaped, e.g. {a:"1",b:"x &amp; y"} gives "a=1&amp;b=x%20%26%20y", so a
        /// '&amp;' or '#' inside a value stays part of it. A null value is sent empty.
        /// </summary>
        string BuildParams(Dictionary<string, object> parametres)
        {
            string s = string.Empty;
            foreach (KeyValuePair<string, object> i in parametres)
            {
                s += string.Format("{0}={1}&", i.Key, Uri.EscapeDataString(Convert.ToString(i.Value)));
            }
            // An empty dictionary gives an empty string.
            return s.TrimEnd('&');
        }

        [Obsolete("User UrlQueryToDictionary function instead of this")]
        void ParseTokens(string responseData)
        {
            int hasTokenPosition = responseData.IndexOf('#');
            responseData = responseData.Substring(hasTokenPosition, responseData.Length - hasTokenPosition);

            try
            {
                string parseMask = @"#access_token={0}&expires_in={1}";
                string regexerStr = string.Format(parseMask, "(?<access_token>.+)", "(?<expires_in>.+)");
                Match tokenMatch = Regex.Match(responseData, regexerStr);
                accessToken = tokenMatch.Groups["access_token"].Value;
                expiresIn = DateTime.Now.AddSeconds(double.Parse(tokenMatch.Groups["expires_in"].Value));
            }
            catch (System.Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        string CombineFunctionAndParams(string apiUrl, string function, Dictionary<string, object> parametres)
        {
            if (parametres == null)
            {
                parametres = new Dictionary<string, object>();
            }
            parametres.Add("access_token", accessToken);

            string urlStr = string.Format("{0}{1}?{2}", apiUrl, function, BuildParams(parametres));
            return new Uri(urlStr).AbsoluteUri;
        }
        #endregion

        #region FaceBook API
        /// <summary>
        /// Builds the apprequests dialog from the arguments that are set, and always sends app_id
        /// and redirect_uri. to and excludeIds are joined with commas, and filters are concatenated
        /// from their ToString texts with no separator.
        /// </summary>
        public void AppRequest(string message = "", string[] to = null, List<object> filters = null, string[] excludeIds = null, int? maxRecipients = null, string data = "", string title = "", string objectID = "", string actionType = "", Action<FBCrossResult> callBackAction = null)
        {
            string actionStr = actionManager.PushAction(callBackAction);
            if (!IsLoggedIn)
            {
                CallResponseComplete(FBCrossResult.RequestCompleteStatus.Error, "First use LogIn() function", actionStr);
                return;
            }

            Dictionary<string, object> parametres = new Dictionary<string, object>();

            if (!string.IsNullOrEmpty(message))
            {
                parametres["message"] = message;
            }

            if (to != null)
            {
                parametres["to"] = string.Join(",", to);
            }

            if (filters != null)
            {
                string r = string.Empty;
                foreach (object o in filters)
                {
                    r += o.ToString();
                }
                parametres["filters"] = r;
            }

            if (excludeIds != null)
            {
                parametres["exclude_ids"] = string.Join(",", excludeIds);
            }

            if (maxRecipients.HasValue)
            {
                parametres["max_recipients"] = maxRecipients.ToString();
            }

            if (!string.IsNullOrEmpty(data))
            {
                parametres["data"] = data;
            }

            if (!string.IsNullOrEmpty(title))
            {
                parametres["title"] = title;
            }

            parametres["app_id"] = facebookAppId;
            parametres["redirect_uri"] = redirectUri;

            // Sent with the key pushed above; the reply arrives through the dialog callback.
            this.Dialog("apprequests", parametres, actionStr);
            return;
        }

        /// <summary>
        /// Maps the optional arguments onto feed dialog names, such as linkName to name,
        /// mediaSource to source and reference to ref. Empty arguments are left out.
        /// </summary>
        public void FeedRequest(string to = "", string link = "", string linkName = "", string linkCaption = "", string linkDescription = "", string picture = "", string mediaSource = "", string actionName = "", string actionLink = "", string reference = "", Dictionary<string, string[]> properties = null, Action<FBCrossResult> callBackAction = null)
        {
            string actionStr = actionManager.PushAction(callBackAction);
            if (!IsLoggedIn)
            {
                CallResponseComplete(FBCrossResult.RequestCompleteStatus.Error, "First use LogIn() function", actionStr);
                return;
            }

            Dictionary<string, object> parametres = new Dictionary<string, object>();
            parametres["app_id"] = facebookAppId;
            parametres["redirect_uri"] = redirectUri;

            if (!string.IsNullOrEmpty(to))
            {
                parametres["to"] = to;
            }

            if (!string.IsNullOrEmpty(link))
            {
                parametres["link"] = link;
            }

            if (!string.IsNullOrEmpty(linkName))
            {
                parametres["name"] = linkName;
            }

            if (!string.IsNullOrEmpty(linkCaption))
            {
                parametres["caption"] = linkCaption;
            }

            if (!string.IsNullOrEmpty(linkDescription))
            {
                parametres["description"] = linkDescription;
            }

            if (!string.IsNullOrEmpty(picture))
            {
                parametres["picture"] = picture;
            }

            if (!string.IsNullOrEmpty(mediaSource))
            {
                parametres["source"] = mediaSource;
            }

            // action_links is sent only when both name and link are given, as a one-element JSON
            // array in text form. BuildParams escapes it for the URL.
            if (!string.IsNullOrEmpty(actionName) && !string.IsNullOrEmpty(actionLink))
            {
                parametres["action_links"] = "[{\"name\":\"" + actionName + "\",\"link\":\"" + actionLink + "\"}]";
            }

            if (!string.IsNullOrEmpty(reference))
            {
                parametres["ref"] = reference;
            }

            this.Dialog("feed", parametres, actionStr);
        }

        /// <summary>
        /// Checks the permission first. If it is missing, logs in asking for it alone and checks
        /// again. The outcome is reported under the key pushed here: "Permission granted before",
        /// the login text, "Permission not granted", or "Permission check failed" when a check
        /// gets no answer.
        /// </summary>
        public void GetNewPermissionIfNotExist(string permission, Action<FBCrossResult> callAction = null)
        {
            // This key is answered by whichever branch below ends the chain. Every branch reports
            // to it exactly once.
            string callBackActionStr = actionManager.PushAction(callAction);

            if (!IsLoggedIn)
            {
                CallResponseComplete(FBCrossResult.RequestCompleteStatus.Error, "First use LogIn() function", callBackActionStr);
                return;
            }

            IsPermissionsGranted(new string[] { permission }, (result) =>
            {
                // result is null when the check failed. Otherwise it holds an entry for every
                // requested permission, so the indexer below always finds one.
                if (result == null)
                {
                    this.CallResponseComplete(FBCrossResult.RequestCompleteStatus.Error, "Permission check failed", callBackActionStr);
                }
                else if (!result[permission])
                {
                    // This login pushes its own key for the inner callback. The outer key stays
                    // stored until a branch below uses it.
                    this.LogIn(new string[] { permission }, (fbCrossResult) =>
                    {
                        if (fbCrossResult.RequestStatus == FBCrossResult.RequestCompleteStatus.Success)
                        {
                            IsPermissionsGranted(new string[] { permission }, (loginResultPermissions) =>
                            {
                                if (loginResultPermissions == null)
                                {
                                    this.CallResponseComplete(FBCrossResult.RequestCompleteStatus.Error, "Permission check failed", callBackActionStr);
                                }
                                else if (loginResultPermissions[permission])
                                {
                                    this.CallResponseComplete(FBCrossResult.RequestCompleteStatus.Success, fbCrossResult.Text, callBackActionStr);
                                }
                                else
                                {
                                    this.CallResponseComplete(FBCrossResult.RequestCompleteStatus.Error, "Permission not granted", callBackActionStr);
                                }
                            });
                        }
                        else
                        {
                            // A failed login passes its own status and error on.
                            this.CallResponseComplete(fbCrossResult.RequestStatus, fbCrossResult.error, callBackActionStr);
                        }
                    });
                }
                else
                {
                    this.CallResponseComplete(FBCrossResult.RequestCompleteStatus.Success, "Permission granted before", callBackActionStr);
                }
            });
        }

        /// <summary>
        /// Calls back with null when not logged in, when the request fails or on any parse error.
        /// Otherwise it calls back with one entry per requested name.
        /// </summary>
        public void IsPermissionsGranted(string[] permission, Action<Dictionary<string, bool>> callAction = null)
        {
            if (permission == null)
            {
                throw new NullReferenceException("permission array can not NULL");
            }

            if (!IsLoggedIn)
            {
                if (callAction != null)
                {
                    callAction(null);
                }
                return;
            }

            GetMyPermissions((fbCrossResult) =>
            {
                if (fbCrossResult.RequestStatus == FBCrossResult.RequestCompleteStatus.Success)
                {
                    try
                    {
                        Dictionary<string, bool> accessResult = new Dictionary<string, bool>();
                        Dictionary<string, bool> result = new Dictionary<string, bool>();
                        
                        string resultStr = fbCrossResult.Text;
                        Dictionary<string, object> dict = Json.Deserialize(resultStr) as Dictionary<string, object>;
                        List<object> dataArray = dict["data"] as List<object>;

                        // Two response shapes are read. Text that contains access_token anywhere
                        // is read as rows mapping names to 1 or 0, so {"email":1} gives email
                        // true. Other text is read as rows of permission and status, so a status
                        // of "declined" gives false.
                        if (!resultStr.Contains("access_token"))
                        {
                            for (int i = 0; i < dataArray.Count; i++)
                            {
                                Dictionary<string, object> permissionRow = dataArray[i] as Dictionary<string, object>;
                                accessResult.Add(permissionRow["permission"].ToString(), permissionRow["status"].ToString() == "granted");
                            }
                        }
                        else
                        {
                            for (int i = 0; i < dataArray.Count; ++i)
                            {
                                Dictionary<string, object> dataDict = dataArray[i] as Dictionary<string, object>;
                                foreach (KeyValuePair<string, object> dataPair in dataDict)
                                {
                                    // Convert.ToInt16 throws on a non-numeric value, which ends in
                                    // the catch and a null result.
                                    accessResult.Add(dataPair.Key, Convert.ToInt16(dataPair.Value) == 1);
                                }
                            }
                        }

                        foreach (string p in permission)
                        {
                            bool p_result = false;
                            if (accessResult.ContainsKey(p))
                            {
                                p_result = accessResult[p];
                            }
                            // Requested names missing from the response count as not granted.
                            result.Add(p, p_result);
                        }

                        if (callAction != null)
                        {
                            callAction(result);
                        }
                    }
                    catch (System.Exception exception)
                    {
                        if (callAction != null)
                        {
                            callAction(null);
                        }

                        Debug.LogException(exception);
                    }
                }
                else
                {
                    if (callAction != null)
                    {
                        callAction(null);
                    }
                }
            });
        }

        /// <summary>
        /// A Graph API GET answered through CallResponseComplete; IsPermissionsGranted parses the
        /// reply text.
        /// </summary>
        public void GetMyPermissions(Action<FBCrossResult> callAction = null)
        {
            this.RequestGet("me/permissions", null, callAction);
        }

        public void GetMyFacebookInfo(Action<FBCrossResult> callAction = null)
        {
            this.RequestGet("me", null, callAction);
        }

        public void GetMyFacebookId(Action<FBCrossResult> callAction = null)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            // fields asks the Graph API for only the named field.
            param["fields"] = "id";
            this.RequestGet("me", param, callAction);
        }

        public void GetMyFacebookName(Action<FBCrossResult> callAction = null)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param["fields"] = "name";
            this.RequestGet("me", param, callAction);
        }

        public void GetMyFacebookPhoto(Action<FBCrossResult> callAction = null)
        {
            this.RequestGet("me/picture", null, callAction);
        }

        public void GetMyFacebookFriendGamePlayerList(Action<FBCrossResult> callAction = null)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            // This query text is sent as q to the fql path, and BuildParams escapes its spaces and
            // '=' signs.
            parameters["q"] = "select uid,name,pic_square from user where uid in (select uid2 from friend where uid1=me()) and is_app_user=1";
            RequestGet("fql", parameters, callAction);
        }

        public void GetFacebookFriendList(Action<FBCrossResult> callAction = null)
        {
            this.RequestGet("me/friends", null, callAction);
        }

        public void PostMessageOnMyWall(string message, string link = null, string pictureLink = null, Action<FBCrossResult> callAction = null)
        {
            // The call is rejected only when all three are empty, and the callback is stored just
            // so the error can reach it. Login is checked later, in RequestPostCross.
            if (string.IsNullOrEmpty(message) && string.IsNullOrEmpty(link) && string.IsNullOrEmpty(pictureLink))
            {
                string actionStr = actionManager.PushAction(callAction);
                this.CallResponseComplete(FBCrossResult.RequestCompleteStatus.Error, "All Params can not NULL", actionStr);
                return;
            }

            Dictionary<string, object> parametres = new Dictionary<string, object>();
            // message is always set, even when empty; a null value is sent as an empty one.
            parametres["message"] = message;
            if (!string.IsNullOrEmpty(link))
            {
                parametres["link"] = link;
            }

            if (!string.IsNullOrEmpty(pictureLink))
            {
                parametres["picture"] = pictureLink;
            }

            RequestPost("me/feed", parametres, callAction);
        }

        public void PostPhotoOnMyWall(byte[] byteData, Action<FBCrossResult> callAction = null, string message = null)
        {
            Dictionary<string, object> parametres = new Dictionary<string, object>();
            // A null message is sent as empty text. byteData is passed on to the native post
            // unchanged.
            parametres["message"] = message == null ? string.Empty : message;
            RequestPost("me/photos", parametres, callAction, byteData);
        }
        #endregion
    }
}
