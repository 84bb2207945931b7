/*
 * Synchronizes the events of one GALLALIA calendar with its folder in the local mail store. It
 * relies on per-event status records kept by CalendarSyncStatus: server ID, local entry ID, the
 * server modify time last seen and the local time last synced. syncEventsInCalendar loads both
 * sides and the records, sorts every event and record into lists of pending actions, then runs the
 * lists in a fixed order: local changes, server changes, rollbacks and stale-record cleanup.
 * Progress is reported through the optional BackgroundWorker. isTwoWay decides whether local edits
 * may reach the server; when they may not, they are undone and the user is notified by mail.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Redemption;

namespace Utility
{
    public class CalendarSynchronizer
    {
        private GALLALIACalendar gallaliaCalendar = null;
        private RDOFolder rdoCalendar = null;
        private BackgroundWorker worker = null;
        /// <summary>
        /// Number of queued actions plus one, set before the action lists run; updateProgress
        /// divides by it.
        /// </summary>
        private int totalChange;
        private int doneCount;

        /// <summary>
        /// The local folder is found through the calendar's status record, so that record must
        /// exist before construction.
        /// </summary>
        public CalendarSynchronizer(GALLALIACalendar gallaliaCalendar, BackgroundWorker worker = null)
        {
            this.gallaliaCalendar = gallaliaCalendar;
            this.worker = worker;
            CalendarStatus calStatus = CalendarSyncStatus.getCalendarStatus(gallaliaCalendar.sID, gallaliaCalendar.Type);
            this.rdoCalendar = RDOUtil.getGALLALIACalendarByEntryID(calStatus.sRDOEntryID);
        }

        public void syncEventsInCalendar()
        {
            List<GALLALIAEvent> gallalia = null;
            List<RDOEvent> items = new List<RDOEvent>();
            List<EventStatus> status = null;

            // A null list means the server fetch failed, and the sync stops before anything is
            // changed.
            gallalia = GALLALIAUtil.getEventsOfCalendar(gallaliaCalendar);
            if (gallalia == null)
            {
                Log.Write(LogLevel.ERROR, "An error occur when getting events of {0}", gallaliaCalendar.sDisplayName);
                return;
            }
            else gallalia.Reverse();//将事件顺序倒转 以保证修改的优先级
            RDOItems rdoItems = RDOUtil.getAppointmentsInCalendar(CalendarSyncStatus.GALLALIACalendarIDToEntryID(gallaliaCalendar.sID, gallaliaCalendar.Type));
            Log.Write(LogLevel.DEBUG, "Get {0} events in outlook", rdoItems.Count);

            foreach (RDOMail rdoItem in rdoItems)
            {
                // Only items whose message class is exactly IPM.Appointment are cached, with entry
                // ID and last modification timestamp. One that fails the cast is logged and
                // skipped.
                if (rdoItem.MessageClass == "IPM.Appointment")
                {
                    try
                    {
                        items.Add(new RDOEvent(
                            rdoItem.EntryID,
                            Util.datetime2Timestamp(rdoItem.LastModificationTime),
                            (RDOAppointmentItem)rdoItem)
                        );
                        Log.Write(LogLevel.DEBUG, "O->gallalia cache event [{0}] in items entry:[{1}] last_mod:[{2}]", rdoItems.Count, rdoItem.EntryID, rdoItem.LastModificationTime);
                    }
                    catch (Exception e)
                    {
                        Log.Write(LogLevel.ERROR, "Cannot convert RODMail to RDOAppointmentItem :{0}", e.ToString());
                    }
                }
            }

            status = CalendarSyncStatus.getEventListOfCalendar(gallaliaCalendar.sID, gallaliaCalendar.Type);
            if (status == null)
            {
                Log.Write(LogLevel.ERROR, "An error occur when getting status of {0}", gallaliaCalendar.sDisplayName);
                return;
            }

            // ToDictionary throws on a duplicate key. Two server events with one ID, two local
            // items with one entry ID, or two records sharing an ID end the sync with an exception
            // here.
            Dictionary<int, GALLALIAEvent> gallaliaById = gallalia.ToDictionary(x => x.nID);
            Dictionary<string, RDOEvent> itemById = items.ToDictionary(x => x.id);
            Dictionary<int, EventStatus> statusByGallaliaId = status.ToDictionary(x => x.nGALLALIAEventID);
            Dictionary<string, EventStatus> statusByRdoId = status.ToDictionary(x => x.sRDOEntryID);
            // Built only in two-way mode; it stays null otherwise and is read only inside
            // isTwoWay() branches.
            Dictionary<string, GALLALIAEvent> twoWayGALLALIA = null;

            // [add_id] m2k的ID不在status中，新加入事件經由m2k端
            //           -> status中oneWay事件
            List<GALLALIAEvent> add_id_gallalia = new List<GALLALIAEvent>();  //GALLALIA roaming add joint
            // [mod_id] status與m2k的ID共有，但（lastmodifytime & last synctime）不匹配，在M2K方的事件被修改。  
            List<GALLALIAEvent> mod_id_gallalia = new List<GALLALIAEvent>();  //gallalia roaming mod
            // [del_x_id] status中有m2k id,但m2k沒有,在M2K方的事件被刪除。
            List<EventStatus> del_x_id_gallalia = new List<EventStatus>();  //gallalia roaming del

            // [add_id] item的ID不在status中，新加入事件經由outlook端
            List<RDOEvent> add_id_o = new List<RDOEvent>();
            // [mod_id] status與item的ID共有，但（lastmodifytime & last synctime）不匹配，在O方的事件被修改。            
            List<RDOEvent> mod_id_o = new List<RDOEvent>();
            // Untracked local items that duplicate a new server event by UID while the server copy
            // wins; they are deleted locally.
            List<RDOEvent> del_x_id_o = new List<RDOEvent>();

            // Records whose local item is gone while the server event is two-way; the server event
            // and the record are deleted.
            List<EventStatus> del_x_x = new List<EventStatus>();
            // Server events whose local item was deleted without the right to push that deletion;
            // the record is dropped and the event re-added locally.
            List<GALLALIAEvent> rollback_gallalia = new List<GALLALIAEvent>();
            // Records with neither side present; only the record is removed.
            List<EventStatus> stale_status = new List<EventStatus>();
            // Local items added while pushing to the server is not allowed; they are deleted and
            // listed in a Create notification.
            List<RDOEvent> rollback_o = new List<RDOEvent>();
            // New server events superseded by a matching local item; they are deleted on the
            // server.
            List<GALLALIAEvent> del_x_id_twoWay = new List<GALLALIAEvent>();
            // Server events whose local copy was edited without the right to push; the local copy
            // is overwritten from the server.
            List<GALLALIAEvent> rollback_i = new List<GALLALIAEvent>();

            // step 1.  check the valid event in GALLALIA version (gallaliaEvent)
            //    1-1 item of m2Event can't find id in status         
            // gallaliaEvent: 在milter.cache 且im2k端存在，但不在視圖工具端，Outlook工具 --> 做新加入
            // new events added from M2KE server, the gallaliaEvent may not exist in Outlook client, it Needs to add 
            foreach (GALLALIAEvent _item in gallalia)
            {
                // A server event counts as new when no status record carries its ID, whatever the
                // local side holds.
                if (!statusByGallaliaId.ContainsKey(_item.nID))
                {
                    add_id_gallalia.Add(_item);
                }
            }
            // step 1-2. process the TWO_WAY item reference
            if (isTwoWay())
            {
                // Groups new server events by UID and keeps the first of each group. Since the
                // list was reversed, that is the last one in the order the server returned.
                twoWayGALLALIA = add_id_gallalia.ToLookup(x => x.sUID).ToDictionary(x => x.Key, x => x.First());
            }

            //step 2. check for items looking for missed in gallaliaEvent 
            // new events added during outlook offline.
            foreach (RDOEvent _item in items)
            {
                // 1.only one to one 2.Roaming Outlook & GALLALIA event 
                if (!statusByRdoId.ContainsKey(_item.id))
                {
                    if (isTwoWay())
                    {
                        // With no new server events there is nothing to match by UID, so the
                        // untracked local item is treated as new.
                        if (twoWayGALLALIA.Count == 0)
                        {
                            add_id_o.Add(_item);
                        }
                        else
                        {
                            // The local global appointment ID is mapped to a UID to recognize an
                            // event present on both sides but missing a status record.
                            string uid = GALLALIAUtil.convertGlobalAppointmentIDToUID(_item.rdoItem.GlobalAppointmentID);
                            if (uid != null && twoWayGALLALIA.ContainsKey(uid))
                            {
                                //if gallalia find match global id, then the item was really the same, but it was not be record in cache.
                                GALLALIAEvent e = twoWayGALLALIA[uid];
                                // The server copy wins when the event is not two-way for this
                                // account or its modify time is newer; the local duplicate is
                                // deleted and the server event is later recreated locally.
                                // Otherwise the local item is pushed as a new server event, and
                                // the matched server event leaves the add list and is deleted on
                                // the server.
                                if (!isTwoWay(e) || e.nLastModifyTime > _item.modifyTime)
                                {
                                    del_x_id_o.Add(_item);
                                }
                                else
                                {
                                    // refresh and update 
                                    add_id_gallalia.Remove(e);
                                    add_id_o.Add(_item);
                                    del_x_id_twoWay.Add(e);
                                }
                            }
                            else
                            {
                                add_id_o.Add(_item);
                            }
                        }
                    }
                    else
                    {
                        // In one-way mode an untracked local item is never sent to the server.
                        rollback_o.Add(_item);
                    }
                }
            }

            // step 3. process remain 
            foreach (EventStatus _status in status)
            {
                bool existsGALLALIA = gallaliaById.ContainsKey(_status.nGALLALIAEventID);
                bool existsItem = itemById.ContainsKey(_status.sRDOEntryID);

                GALLALIAEvent gallaliaEvent = existsGALLALIA ? gallaliaById[_status.nGALLALIAEventID] : null;
                RDOEvent item = existsItem ? itemById[_status.sRDOEntryID] : null;
                // Server event present but local item gone: the local deletion is pushed only when
                // the event is two-way; otherwise it is undone.
                if (existsGALLALIA && !existsItem)
                {
                    if (isTwoWay(gallaliaEvent))
                    {
                        del_x_x.Add(_status);
                    }
                    else
                    {
                        rollback_gallalia.Add(gallaliaEvent);
                    }

                }
                else if (!existsGALLALIA && existsItem)
                {
                    // Server event gone but local item present: the local item and its record are
                    // deleted.
                    del_x_id_gallalia.Add(_status);
                }
                else if (!existsGALLALIA && !existsItem)
                {
                    stale_status.Add(_status);
                }
                else
                {
                    //     四、检测集合的交集项
                    //       gallaliaById 和 itemById 存在
                    //       1.m2k端被修改且outlook端未修改
                    //       2.m2k端未被修改额outlook端被修改
                    //       3.两端都被修改

                    bool gallaliaModified = !(_status.nLastModifyTime == gallaliaEvent.nLastModifyTime);
                    // Each side is compared with what was stored at the last sync: server time
                    // against nLastModifyTime, local time against nLastSyncTime. If neither
                    // changed, no action is queued.
                    bool itemModified = !(_status.nLastSyncTime == item.modifyTime);

                    if (isTwoWay(gallaliaEvent))
                    {
                        if (gallaliaModified && !itemModified)
                        {
                            mod_id_gallalia.Add(gallaliaEvent);
                        }
                        else if (!gallaliaModified && itemModified)
                        {
                            mod_id_o.Add(item);
                        }
                        else if (gallaliaModified && itemModified)
                        {
                            // Both sides edited: the strictly newer time wins. On equal times,
                            // e.g. 200 and 200, the local item is pushed.
                            if (gallaliaEvent.nLastModifyTime > item.modifyTime)
                            {
                                mod_id_gallalia.Add(gallaliaEvent);
                            }
                            else
                            {
                                mod_id_o.Add(item);
                            }
                        }
                    }
                    else
                    {
                        // One-way: a server edit is copied locally, and a local-only edit is
                        // undone from the server copy.
                        if (gallaliaModified)
                        {
                            mod_id_gallalia.Add(gallaliaEvent);
                        }
                        else if (itemModified)
                        {
                            rollback_i.Add(gallaliaEvent);
                        }
                    }

                }
            }

            // The extra 1 covers the final updateProgress call. With 3 actions totalChange is 4,
            // the loops report 25, 50 and 75 percent, and the last call reports 100.
            totalChange = 1
                + del_x_id_o.Count + del_x_id_gallalia.Count + add_id_gallalia.Count + mod_id_gallalia.Count
                + del_x_id_twoWay.Count + del_x_x.Count + add_id_o.Count + mod_id_o.Count
                + rollback_o.Count + rollback_i.Count + rollback_gallalia.Count + stale_status.Count;
            doneCount = 0;

            // The add, modify and delete helpers log their own errors instead of throwing, so one
            // failed action does not stop the remaining lists.
            del_x_id_o.ForEach(x => { delRdoEvent(x); updateProgress(); });
            del_x_id_gallalia.ForEach(x => { delRdoEvent(x); updateProgress(); });
            add_id_gallalia.ForEach(x => { addRdoEvent(x); updateProgress(); });
            mod_id_gallalia.ForEach(x => { modRdoEvent(x); updateProgress(); });
            
            // del_x_id_twoWay runs before add_id_o, so an old server copy is removed before the
            // local item is added as a new server event.
            del_x_id_twoWay.ForEach(x => { delGallaliaEvent(x); updateProgress(); });
            del_x_x.ForEach(x => { delGallaliaEvent(x); updateProgress(); });
            add_id_o.ForEach(x => { addGallaliaEvent(x); updateProgress(); });
            mod_id_o.ForEach(x => { modGallaliaEvent(x); updateProgress(); });
            
            rollback_o.ForEach(x => { rollbackAddEvent(x); updateProgress(); });
            rollback_i.ForEach(x => { rollbackModEvent(x); updateProgress(); });
            rollback_gallalia.ForEach(x => { rollbackDelEvent(x); updateProgress(); });
            stale_status.ForEach(x => { delStatus(x); updateProgress(); });

            updateProgress();
            // send notification.
            if (rollback_o.Count > 0)
            {
                // Subjects are joined with a trailing <br> each; items A and B give A<br>B<br>.
                // One notification is sent per kind.
                string msg = rollback_o.Aggregate("", (acc, x) => acc + x.rdoItem.Subject + "<br>");
                GALLALIAMail.SendNotification(NotifyType.Create, msg, gallaliaCalendar.sDisplayName);
            }
            if (rollback_i.Count > 0)
            {
                string msg = rollback_i.Aggregate("", (acc, x) => acc + x.sSummary + "<br>");
                GALLALIAMail.SendNotification(NotifyType.Modify, msg, gallaliaCalendar.sDisplayName);
            }
            if (rollback_gallalia.Count > 0)
            {
                string msg = rollback_gallalia.Aggregate("", (acc, x) => acc + x.sSummary + "<br>");
                GALLALIAMail.SendNotification(NotifyType.Delete, msg, gallaliaCalendar.sDisplayName);
            }
        }

        /// <summary>
        /// Called without an event, it checks only the one-way setting and the READ right, and
        /// returns true for WRITE_SELF calendars as well.
        /// </summary>
        public bool isTwoWay(GALLALIAEvent gallaliaEvent = null)
        {
            if (Settings.conf.bCalendarOneWayMode || gallaliaCalendar.Right == GALLALIACalendarRight.READ)
            {
                return false;
            }
            // For WRITE_SELF, an event is two-way only if this account created it. When no creator
            // is set, the organizer text must contain the account email.
            if (gallaliaCalendar.Right == GALLALIACalendarRight.WRITE_SELF && gallaliaEvent != null)
            {
                if (!String.IsNullOrEmpty(gallaliaEvent.sCreator))
                    //是否被创建在同一个邮箱客户端 （第一次同步时此项是要修改的）
                    return gallaliaEvent.sCreator == Settings.account.sEmail;
                else
                    //对该条事件有权限，可以修改这条m2kEvent
                    //那么这就是一条由我发起的 孪生万能日历事件，
                    //这样的话 邮件客户端同步修改
                    return gallaliaEvent.sOrganizer.Contains(Settings.account.sEmail);
            }
            // Rights other than READ and WRITE_SELF, or WRITE_SELF with no event given, count as
            // two-way.
            return true;
        }

        private void updateProgress()
        {
            doneCount++;
            if (worker != null)
            {
                // Integer division rounds down, so 1 of 3 reports 33.
                worker.ReportProgress((100 * doneCount / totalChange), new SyncItem(gallaliaCalendar.sID, gallaliaCalendar.Type));
            }
        }

        private void addRdoEvent(GALLALIAEvent gallaliaEvent)
        {
            Log.Write(LogLevel.DEBUG, "addRdoEvent start");
            try
            {
                // The new appointment is filled from the server event; the third argument is true
                // unless the calendar is read-only.
                RDOAppointmentItem rdoAppointmentItem = (RDOAppointmentItem)rdoCalendar.Items.Add();
                Log.Write(LogLevel.DEBUG, "addRdoEvent: ss-1, item={0}", rdoAppointmentItem);
                RDOUtil.copyDataFromEventToRDOItem(gallaliaEvent, rdoAppointmentItem, gallaliaCalendar.Right != GALLALIACalendarRight.READ);
                Log.Write(LogLevel.DEBUG, "addEventIntoCalendar: ss-2");
                int timestamp = Util.datetime2Timestamp(rdoAppointmentItem.LastModificationTime);

                Log.Write(LogLevel.DEBUG, "addEventIntoCalendar: ss-3, ts={0}", timestamp);
                // The local timestamp is read after the copy, so the next sync sees the item as
                // unmodified.
                CalendarSyncStatus.addEvent(rdoAppointmentItem.EntryID, gallaliaEvent.nID, gallaliaCalendar.sID, gallaliaCalendar.Type, gallaliaEvent.nLastModifyTime, timestamp);
                Log.Write(LogLevel.DEBUG, "addEventIntoCalendar: ss-4");
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "add rdo event fail, err: {0}", e.ToString());
            }
            Log.Write(LogLevel.DEBUG, "addRdoEvent end");
        }

        private void modRdoEvent(GALLALIAEvent gallaliaEvent)
        {
            try
            {
                EventStatus eventStatus = CalendarSyncStatus.getEventStatusFromDb(gallaliaEvent.nID, gallaliaCalendar.sID, gallaliaCalendar.Type);
                RDOAppointmentItem rdoAppointmentItem = (RDOAppointmentItem)RDOUtil.Store.GetMessageFromID(eventStatus.sRDOEntryID);
                RDOUtil.copyDataFromEventToRDOItem(gallaliaEvent, rdoAppointmentItem, gallaliaCalendar.Right != GALLALIACalendarRight.READ);
                // and update calendar status in sqlite
                eventStatus.nLastModifyTime = gallaliaEvent.nLastModifyTime;
                // Both stored times are refreshed after the copy, so neither side looks changed at
                // the next sync.
                eventStatus.nLastSyncTime = Util.datetime2Timestamp(rdoAppointmentItem.LastModificationTime);
                CalendarSyncStatus.updateEventStatusToDb(eventStatus);
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "mod rdo event failed, err: {0}", e.ToString());
            }
        }

        /// <summary>
        /// For a tracked event: deletes the local item, then its record. If the local delete
        /// throws, the record is kept.
        /// </summary>
        private void delRdoEvent(EventStatus status)
        {
            try
            {
                RDOMail rdoMail = RDOUtil.Store.GetMessageFromID(status.sRDOEntryID);
                rdoMail.Delete();
                CalendarSyncStatus.removeEvent(status);
            }

            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "del rdo event failed, err: {0}", e.ToString());
            }
        }

        /// <summary>
        /// For an untracked local item: only the item is deleted, since it has no record.
        /// </summary>
        private void delRdoEvent(RDOEvent rdoEvent)
        {
            try
            {
                RDOMail rdoMail = RDOUtil.Store.GetMessageFromID(rdoEvent.id);
                rdoMail.Delete();
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "del rdo event failed, err: {0}", e.ToString());
            }
        }

        private void addGallaliaEvent(RDOEvent rdoEvent)
        {
            try
            {
                GALLALIAEventBase gallaliaEvent = GALLALIAUtil.addEventFromOutlook(gallaliaCalendar, rdoEvent.rdoItem);
                // Ties the new server ID to the local entry ID, storing the local modify time as
                // nLastSyncTime so the item compares as unmodified next time.
                CalendarSyncStatus.addEvent(rdoEvent.id, gallaliaEvent.nID, gallaliaCalendar.sID, gallaliaCalendar.Type, gallaliaEvent.nLastModifyTime, rdoEvent.modifyTime);
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "add gallalia event failed, err: {0}", e.ToString());
            }
        }

        private void modGallaliaEvent(RDOEvent rdoEvent)
        {
            try
            {
                // The record is looked up by local entry ID; its stored times are not changed in
                // this method.
                GALLALIAUtil.modifyEvent(CalendarSyncStatus.getEventStatusByRdoID(rdoEvent.id, gallaliaCalendar.sID, gallaliaCalendar.Type), rdoEvent.rdoItem);
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "mod gallalia event failed, err: {0}", e.ToString());
            }
        }

        private void delGallaliaEvent(EventStatus status)
        {
            try
            {
                // The server event is removed before the record. If that throws, the record is
                // kept.
                GALLALIAUtil.removeEvent(status);
                CalendarSyncStatus.removeEvent(status);
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "del gallalia event failed, err: {0}", e.ToString());
            }
        }

        private void delGallaliaEvent(GALLALIAEvent gallaliaEvent)
        {
            try
            {
                // Used for new server events that have no record, so only the server event is
                // removed.
                GALLALIAUtil.removeEvent(gallaliaEvent.nID, gallaliaCalendar.sID, gallaliaCalendar.Type);
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "del gallalia event failed, err: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Undoes a local addition by deleting the item; no record exists for it.
        /// </summary>
        private void rollbackAddEvent(RDOEvent rdoEvent)
        {
            try
            {
                RDOMail rdoMail = RDOUtil.Store.GetMessageFromID(rdoEvent.id);
                rdoMail.Delete();
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "rollback rdo event failed, err: {0}", e.ToString());
            }
        }

        private void rollbackModEvent(GALLALIAEvent gallaliaEvent)
        {
            // Undoing a local edit means copying the server event over it again.
            modRdoEvent(gallaliaEvent);
        }

        private void rollbackDelEvent(GALLALIAEvent gallaliaEvent)
        {
            EventStatus status = CalendarSyncStatus.getEventStatusFromDb(gallaliaEvent.nID, gallaliaCalendar.sID, gallaliaCalendar.Type);
            // The old record is removed first so addRdoEvent can write a new one for the same
            // server ID with the recreated item's entry ID.
            delStatus(status);
            addRdoEvent(gallaliaEvent);
        }

        private void delStatus(EventStatus status)
        {
            try
            {
                CalendarSyncStatus.removeEvent(status);
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.ERROR, "del event status failed, err: {0}", e.ToString());
            }
        }
    }
}
