/*
 * Receives replies from the native layer on the GameObject created by FBCross.Init and forwards
 * each one to the matching FBCross handler. Awake keeps the first instance alive across scene
 * loads and destroys any later one, including the object a repeated Init creates after Dispose.
 */
using System;
using UnityEngine;

namespace FBC.Core
{
    public class FBCrossHelper : MonoBehaviour
    {
        static FBCrossHelper instance;

        void Awake()
        {
            if (instance == null)
            {
                DontDestroyOnLoad(gameObject);
                instance = this;
            }
            else
            {
                Destroy(gameObject);
            }
        }

        internal void CallResponseComplete(string result)
        {
            // Expected form is status|key|text, e.g. "1|4|done" passes 1, "done", "4". Only the
            // first two '|' split, so text containing '|' stays whole.
            string[] r = result.Split(new char[] { '|' }, 3);
            // A malformed reply is reported with an empty key, which matches no stored callback,
            // so nothing is delivered.
            if (r.Length != 3)
            {
                FBCross.CurrentInstance.CallResponseComplete(FBCrossResult.RequestCompleteStatus.Error, "Call Back Function Error", string.Empty);
                return;
            }

            // Convert.ToInt16 throws when the status field is not a number.
            FBCross.CurrentInstance.CallResponseComplete(Convert.ToInt16(r[0]), r[2], r[1]);
        }

        internal void CallResponseLoginComplete(string result)
        {
            string[] r = result.Split(new char[] { '|' }, 3);
            if (r.Length != 3)
            {
                // Status Error makes the login handler clear the stored session.
                FBCross.CurrentInstance.CallResponseLoginComplete((int)FBCrossResult.RequestCompleteStatus.Error, "Call Back Function Error", string.Empty);
                return;
            }

            FBCross.CurrentInstance.CallResponseLoginComplete(Convert.ToInt16(r[0]), r[2], r[1]);
        }

        internal void CallDialogResponseComplete(string result)
        {
            string[] r = result.Split(new char[] { '|' }, 3);
            // Uses the same form as CallResponseComplete. A malformed reply goes on as Error with
            // an empty key, so no callback runs.
            if (r.Length != 3)
            {
                FBCross.CurrentInstance.CallDialogResponseComplete((int)FBCrossResult.RequestCompleteStatus.Error, "Call Back Function Error", string.Empty);
                return;
            }

            FBCross.CurrentInstance.CallDialogResponseComplete(Convert.ToInt16(r[0]), r[2], r[1]);
        }
    }
}
