/*
 * These tests cover calendar conversion: server event JSON is copied into Outlook appointments and
 * then turned back into upload parameters. They also cover appointment id and uid conversion,
 * weekday masks, time zones, daylight offsets, calendar upload parameters and the Util helpers for
 * time, strings and files. Upload chains the copy and the upload, so each assertion checks both
 * directions at once.
 */
using System;
using System.Text;
using Redemption;
using Utility;
using Xunit;

public class ConversionTests
{
    /// <summary>
    /// The JSON uses single quotes for readability, which are swapped for double quotes; the result
    /// is unescaped so assertions can match plain text.
    /// </summary>
    private static string Upload(TestEnv env, string eventJson)
    {
        GALLALIAEvent ev = Util.Deserialize<GALLALIAEvent>(eventJson.Replace('\'', '"'));
        var item = (RDOAppointmentItem)env.Calendar.Items.Add();
        Assert.True(RDOUtil.copyDataFromEventToRDOItem(ev, item));
        var upload = new GALLALIAEventUploadObject(item) { feeds = "default", calendar_id = "1" };
        return Uri.UnescapeDataString(upload.getParamString());
    }

    [Fact]
    public void EventsBecomeAppointmentsAndUploadAsTheSameEvent()
    {
        using (var env = new TestEnv())
        {
            string timed = Upload(env, "{'id':1,'uid':'abc-123@host','summary':'Review','feeds':'default','dtstart':1799024400,'dtend':1799028000,'offset':'28800','info':0,'organizer':'mailto:amy@example.test','alarm':[{'action':'DISPLAY','trigger':'-1800'}],'attendee':[{'attendee':'mailto:bob@example.test','attendee_cn':'Bob','attendee_role':1}]}");
            // The uid is kept, and times are written as local date-times in the event's offset.
            Assert.StartsWith("feeds=default&calendar_id=1&uid=abc-123@host&allday=false&dtstart=20270104T090000&dtend=20270104T100000&summary=Review&offset=28800", timed);
            // Offset 28800 becomes the Asia/Taipei zone with the offset appended, and the
            // "mailto:" prefix is dropped from the organizer.
            Assert.Contains("&timezone_dtstart=Asia/Taipei@28800&timezone_dtend=Asia/Taipei@28800&organizer=amy@example.test", timed);
            // A trigger of -1800 seconds is written as a duration, and alarm keys are numbered
            // from 1.
            Assert.Contains("&alarm_num=1&alarm_trigger1=-PT1800S&alarm_action1=DISPLAY", timed);
            // Attendee role 1 is sent as REQ-PARTICIPANT.
            Assert.Contains("&attendee_num=1&attendee_role1=REQ-PARTICIPANT&attendee_cn1=Bob&attendee1=mailto:bob@example.test", timed);
            Assert.DoesNotContain("rrule", timed);

            string allday = Upload(env, "{'id':2,'summary':'Holiday','feeds':'default','dstart':'2027-01-06','dend':'2027-01-07','offset':'28800','info':2,'organizer':'amy@example.test'}");
            // An all-day event sends date-only values taken from dstart and dend.
            Assert.Contains("allday=true&dtstart=20270106&dtend=20270107", allday);

            string weekly = Upload(env, "{'id':3,'summary':'Sync','feeds':'default','dtstart':1799130600,'dtend':1799134200,'offset':'28800','info':8,'organizer':'amy@example.test','rrule':{'freq':'WEEKLY','interval':1,'by_day':'TU','count':6},'exdate':[{'exdate':'1799735400'}]}");
            // The excluded date timestamp is written as a local date-time, like dtstart.
            Assert.Contains("&has_rrule=true&freq=WEEKLY&interval=1&by_day=TU&count=6&exdate_num=1&exdate1=20270112T143000", weekly);

            string lastFriday = Upload(env, "{'id':4,'summary':'Report','feeds':'default','dtstart':1799130600,'dtend':1799134200,'offset':'28800','info':8,'organizer':'amy@example.test','rrule':{'freq':'MONTHLY','interval':2,'by_day':'FR','by_setpos':'-1','until':1830000000}}");
            Assert.Contains("&freq=MONTHLY&interval=2&by_day=FR&by_setpos=-1&until=20271228T", lastFriday);
            string lastFridayByDay = Upload(env, "{'id':6,'summary':'Report','feeds':'default','dtstart':1799130600,'dtend':1799134200,'offset':'28800','info':8,'organizer':'amy@example.test','rrule':{'freq':'MONTHLY','interval':1,'by_day':'-1FR','count':3}}");
            // The "-1FR" day splits into by_day and by_setpos, giving the same output as the
            // explicit form above.
            Assert.Contains("&freq=MONTHLY&interval=1&by_day=FR&by_setpos=-1&count=3", lastFridayByDay);

            string yearly = Upload(env, "{'id':5,'summary':'Birthday','feeds':'default','dstart':'2027-03-08','dend':'2027-03-09','offset':'0','info':10,'organizer':'amy@example.test','rrule':{'freq':'YEARLY','interval':1,'by_day':'','by_month':'3','by_monthday':'8'}}");
            // An empty by_day is left out.
            Assert.Contains("&freq=YEARLY&interval=1&by_monthday=8&by_month=3", yearly);
        }
    }

    [Fact]
    public void GlobalAppointmentIdsAndUidsConvertBothWays()
    {
        using (var env = new TestEnv())
        {
            var item = (RDOAppointmentItem)env.Calendar.Items.Add();
            RDOUtil.copyDataFromEventToRDOItem(Util.Deserialize<GALLALIAEvent>("{\"id\":1,\"uid\":\"abc-123@host\",\"dtstart\":0,\"dtend\":60,\"offset\":\"0\",\"info\":0,\"organizer\":\"amy@example.test\"}"), item);
            // A uid that is not in Outlook form is embedded into an id with a fixed header, and
            // converting back recovers the uid.
            Assert.Equal("040000008200E00074C5B7101A82E008" + new string('0', 40) + "190000007643616C2D55696401000000" + "6162632D31323340686F737400", item.GlobalAppointmentID);
            Assert.Equal("abc-123@host", GALLALIAUtil.convertGlobalAppointmentIDToUID(item.GlobalAppointmentID));

            string outlookId = "040000008200E00074C5B7101A82E00800000000A0B1C2D3E4F5A6B7000000000000000010000000" + "0123456789ABCDEF0123456789ABCDEF";
            RDOUtil.copyDataFromEventToRDOItem(Util.Deserialize<GALLALIAEvent>("{\"id\":1,\"uid\":\"" + outlookId + "\",\"dtstart\":0,\"dtend\":60,\"offset\":\"0\",\"info\":0,\"organizer\":\"amy@example.test\"}"), item);
            Assert.Equal(outlookId, item.GlobalAppointmentID);
            // An id already in Outlook form is kept as it is in both directions, while a blank id
            // gives null.
            Assert.Equal(outlookId, GALLALIAUtil.convertGlobalAppointmentIDToUID(outlookId));
            Assert.Null(GALLALIAUtil.convertGlobalAppointmentIDToUID(" "));
        }
    }

    [Fact]
    public void WeekMasksAndTimeZonesConvert()
    {
        using (var env = new TestEnv())
        {
            // The weekday bits are SU 1, MO 2, WE 8 and FR 32; ordinal prefixes are ignored and
            // unknown codes add nothing.
            Assert.Equal(2 + 8 + 32, FormatConvert.convertDayStringToWeekMask("MO,WE,FR"));
            Assert.Equal(2 + 1, FormatConvert.convertDayStringToWeekMask("1MO,-1SU,XX"));
            // The day string lists Monday first and Sunday last.
            Assert.Equal("MO,WE,SU", FormatConvert.convertWeekMaskToDayString(2 + 8 + 1));
            Assert.Equal("subscribed", FormatConvert.convertGALLALIACalendarTypeToString(GALLALIACalendarType.SHARED));
            Assert.Null(FormatConvert.convertGALLALIACalendarTypeToString(GALLALIACalendarType.ERROR));

            Assert.Equal("Asia/Colombo", FormatConvert.convertOffsetToGALLALIATimeZoneName(19800));
            Assert.Equal("Asia/Bangkok", FormatConvert.convertOffsetToGALLALIATimeZoneName(25200));
            // An offset with no matching zone falls back to Asia/Taipei, and
            // getRDOTimezoneFromOffset falls back to Taipei the same way.
            Assert.Equal("Asia/Taipei", FormatConvert.convertOffsetToGALLALIATimeZoneName(12345));
            Assert.Equal("Tokyo Standard Time", FormatConvert.getRDOTimezoneFromOffset(32400).ID);
            Assert.Equal("India Standard Time", FormatConvert.getRDOTimezoneFromOffset(19800).ID);
            RDOTimeZone plusOne = FormatConvert.getRDOTimezoneFromOffset(3600);
            // Bias is in minutes with its sign reversed, so +3600 seconds gives -60, with no
            // daylight rules.
            Assert.Equal(-60, plusOne.Bias);
            Assert.False(plusOne.ObservesDaylight);
            Assert.Equal("Taipei Standard Time", FormatConvert.getRDOTimezoneFromOffset(12345).ID);
        }
    }

    [Fact]
    public void DaylightTimeChangesTheUploadedOffset()
    {
        using (var env = new TestEnv())
        {
            var item = (RDOAppointmentItem)env.Calendar.Items.Add();
            item.StartTimeZone = item.EndTimeZone = RDOUtil.getAllTimeZones().Item("Eastern Standard Time");
            item.StartInStartTimeZone = new DateTime(DateTime.Now.Year, 7, 1, 9, 0, 0);
            item.Duration = 30;
            item.Save();
            string summer = new GALLALIAEventUploadObject(item) { feeds = "default", calendar_id = "1" }.getParamString();
            // The same Eastern zone gives -14400 for a July start and -18000 for a December start,
            // so the offset follows the event's date.
            Assert.Contains("&offset=-14400&", summer);
            item.StartInStartTimeZone = new DateTime(DateTime.Now.Year, 12, 1, 9, 0, 0);
            string winter = new GALLALIAEventUploadObject(item) { feeds = "default", calendar_id = "1" }.getParamString();
            Assert.Contains("&offset=-18000&", winter);
            // Without feeds and calendar_id no parameter string is built.
            Assert.Null(new GALLALIAEventUploadObject(item).getParamString());
        }
    }

    [Fact]
    public void CalendarUploadsNeedTheirFieldsAndNameThePublisherOfSharedOnes()
    {
        var shared = new GALLALIACalendar { sID = "7", sDisplayName = "Bob", sFeeds = "subscribed", sName = "bob", nPerm = 1, Type = GALLALIACalendarType.SHARED, sOwner = "bob@example.test", sCalendarID = "70" };
        // A shared calendar adds its publisher, URL-encoded.
        Assert.Equal("&id=7&display_name=Bob&feeds=subscribed&access_name=bob&metadata=0&color=0&perm=1&mod_time=0&ical_privacy=0&type=0&publisher=bob%40example.test&calendar_id=70",
            new GALLALIACalendarUploadObject(shared).getParamString());
        shared.sName = null;
        // A calendar with no name gets no parameter string.
        Assert.Null(new GALLALIACalendarUploadObject(shared).getParamString());
    }

    [Fact]
    public void UtilHelpers()
    {
        // The offset in seconds is added to the epoch, so 0 with 3600 gives 01:00.
        Assert.Equal(new DateTime(1970, 1, 1, 1, 0, 0), Util.timestamp2Datetime(0, 3600));
        Assert.Equal(3600, Util.datetime2Timestamp(new DateTime(1970, 1, 1, 1, 0, 0, DateTimeKind.Utc)));
        // Null equals empty, but the comparison is case-sensitive.
        Assert.True(Util.isStringEqual(null, ""));
        Assert.False(Util.isStringEqual("a", "A"));
        Assert.True(Util.isStringAllNull("\0\0"));
        // A string made only of NUL characters counts as all-null; an empty string does not.
        Assert.False(Util.isStringAllNull(""));
        string file = System.IO.Path.Combine(TestEnv.NewDir(), "secret");
        // The true flag writes the file encoded: whitespace-only content is refused, and the
        // stored bytes do not show the JSON text.
        Assert.False(Util.writeToFile(" ", file, true));
        Assert.True(Util.writeToFile("{\"a\":1}", file, true));
        Assert.False(Util.writeToFile("{}", System.IO.Path.Combine(file + ".missing", "x")));
        // errorNo is static, so it is reset after the failed write into a directory that does not
        // exist.
        Assert.Equal(ErrorNum.ERR_FILE, Util.errorNo);
        Util.errorNo = ErrorNum.SUCCESS;
        Assert.DoesNotContain("\"a\"", Encoding.ASCII.GetString(System.IO.File.ReadAllBytes(file)));
        Assert.Equal("{\"a\":1}", Util.readFromFile(file, true));
        Assert.Null(Util.readFromFile(file + ".missing"));
        // Reading a file that does not exist returns null and sets the same error.
        Assert.Equal(ErrorNum.ERR_FILE, Util.errorNo);
    }
}
