/*
 * Wraps four Google Classroom endpoints. Each method packs its arguments into a Hashtable under
 * fixed key names, passes an endpoint path to the inherited ExecuteRequest and returns the WWW it
 * yields. Nothing here waits on or parses that object; the caller has to do both.
 */
using System.Collections;
using UnityEngine;

namespace Syranex.Sdk.BusinessLogicLayer
{
    public class GoogleClassroomManager : AManager<GoogleClassroomManager>
    {
        internal WWW GetGoogleClassroomCourses(string deviceId, string userId)
        {
            Hashtable hash = new Hashtable();

            // Hashtable.Add throws on a repeated key, so each key may be added only once per
            // table; null values are accepted.
            hash.Add("deviceId", deviceId);
            hash.Add("userId", userId);
            
            WWW www = ExecuteRequest("google/getcourses", hash, "", true);

            return www;
        }

        internal WWW GetGoogleClassroomStudents(string deviceId, string courseId, string userId)
        {
            Hashtable hash = new Hashtable();

            hash.Add("deviceId", deviceId);
            hash.Add("userId", userId);
            hash.Add("courseId", courseId);

            WWW www = ExecuteRequest("google/getstudents", hash, "", true);

            return www;
        }

        internal WWW GetGoogleClassroomStudentStats(string studentId)
        {
            Hashtable hash = new Hashtable();

            // The student id is stored under the key playerId, not studentId.
            hash.Add("playerId", studentId);
            WWW www = ExecuteRequest("google/getstat", hash, "", true);

            return www;
        }

        internal WWW MakeGoogleClassroomAnnouncement(string deviceId, string courseId, string title, string text, string userId)
        {
            Hashtable hash = new Hashtable();

            hash.Add("deviceId", deviceId);
            hash.Add("userId", userId);
            hash.Add("courseId", courseId);
            // A default Hashtable matches keys case-sensitively, so Title and Text keep their
            // capitals, unlike the other keys in this file.
            hash.Add("Title", title);
            hash.Add("Text", text);

            WWW www = ExecuteRequest("google/makeannouncement", hash, "", true);

            return www;
        }
    }
}
