/*
 * Keeps pending callbacks under string keys, so that a reply arriving later with only its key can
 * find its callback. PushAction stores a callback under the next counter value, and PopAction
 * returns it and removes it.
 */
using System;
using System.Collections.Generic;

namespace FBC.Core
{
    class ActionManager
    {
        Dictionary<string, Action<FBCrossResult>> currentActionList = new Dictionary<string, Action<FBCrossResult>>();

        /// <summary>
        /// Static, so numbering continues across ActionManager instances. A null callback is not
        /// stored and gets the empty key, which PopAction then never finds.
        /// </summary>
        static uint actionCounter = 0;

        public string PushAction(Action<FBCrossResult> requestResult)
        {
            if (requestResult == null)
            {
                return string.Empty;
            }
                
            string s = actionCounter.ToString();
            currentActionList.Add(s, requestResult);
            ++actionCounter;
            return s;
        }

        public Action<FBCrossResult> PopAction(string actionStr)
        {
            if (!currentActionList.ContainsKey(actionStr))
            {
                return null;
            }

            Action<FBCrossResult> rtn = currentActionList[actionStr];
            currentActionList.Remove(actionStr);
            return rtn;
        }
    }
}
