using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SOLNOTEC.Devices {
  // One robot on the local network: the socket session plus the topic requests.
  public class NarwalRobot : IDisposable {
    private CPLLCWS socket = null;            // the current socket
    private SOLNOTECTimer renewTimer = null;     // renews the subscription and the sign-of-life
    private SOLNOTECTimer reconnectTimer = null; // reconnects a while after a close
    private int missedBeats = 0;              // count of missed sign-of-life
    private CPLLCWS introducing = null;       // the socket an introduction is under way on, so one is enough
    private volatile bool disposed = false;   // the object is going away, so nothing may reconnect
    private readonly object stateLock = new object();   // guards the state
    private readonly object talkLock = new object();    // one conversation at a time
    private readonly AutoResetEvent frameArrived = new AutoResetEvent(false); // set when an answer arrives
    private readonly List<NarwalFrame> answers = new List<NarwalFrame>(); // answers not yet collected
    private DateTime lastHeard = DateTime.MinValue;      // the robot last broadcast
    private DateTime lastSubscribed = DateTime.MinValue; // the subscription was last sent
    private string hostValue = "";
    private int portValue = NarwalTopics.cPort;
    private string productKeyValue = "";
    private string deviceIdValue = "";
    private string firmwareValue = "";
    private bool online = false;   // the socket is open and the device has answered
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action<NarwalRobot> onReady;
    public Action<NarwalRobot, bool> onOnline;
    public Action<NarwalRobot, string, SOLNOTECProto> onBroadcast;

    #region ---- The device ----

    public string host { // where the robot is, an address or a dotted quad
      get { return this.hostValue; }
      private set { this.hostValue = value; }
    }
    public int port { // 9002 unless the address names another
      get { return this.portValue; }
      private set { this.portValue = value; }
    }
    public string address { // the host, with the port when it is not 9002
      get { return this.port == NarwalTopics.cPort ? this.host : this.host + ":" + this.port; }
    }
    public string productKey {
      get { return this.productKeyValue; }
      private set { this.productKeyValue = value; }
    }
    public string deviceId {
      get { return this.deviceIdValue; }
      private set { this.deviceIdValue = value; }
    }
    public string firmware {
      get { return this.firmwareValue; }
      private set { this.firmwareValue = value; }
    }
    public bool isOnline {
      get { return this.online; }
      private set { this.online = value; }
    }
    public bool isAwake { // it broadcast within the last fifteen seconds
      get {
        lock (this.stateLock) {
          return (DateTime.UtcNow - this.lastHeard).TotalSeconds < 15;
        }
      }
    }
    public string model { // a product key names a family of machines, not one machine
      get { return NarwalTopics.modelName(this.productKey); }
    }
    #endregion

    public bool Link(string addr) {
      this.onConsole?.Invoke("NarwalRobot Link: " + addr);
      string text = (addr ?? "").Trim();
      int portNumber = NarwalTopics.cPort;
      int colon = text.LastIndexOf(':'); // an address may name its own port
      if (colon > 0 && int.TryParse(text.Substring(colon + 1), out portNumber)) text = text.Substring(0, colon);
      // A missing port keeps 9002; text after the last colon that is not a number stays part of
      // the host, which then fails to connect rather than here.
      if ((text.Length == 0) || (portNumber <= 0) || (portNumber > 65535)) return false;
      lock (this.stateLock) {
        if (this.disposed) return false; // Dispose has already been called
        this.host = text;
        this.port = portNumber;
      }
      this.connect();
      return true;
    }
    private void connect() {
      this.onConsole?.Invoke("NarwalRobot connect " + this.address);
      CPLLCWS previous;
      CPLLCWS created;
      lock (this.stateLock) {
        if (this.disposed) return;
        this.reconnectTimer?.Dispose();
        this.reconnectTimer = null;
        previous = this.socket; // demolished after the lock
        created = new CPLLCWS();
        created.UseOwnClient = true;
        created.ConnectTimeout = 10;
        created.MaxRetryDelay = 60;
        created.onConsole = this.onConsole;
        created.onException = this.onException;
        created.onOpened = () => this.opened(created);
        created.onClosed = () => this.closed(created);
        created.onError = (error) => { this.onConsole?.Invoke("NarwalRobot onError " + this.address + " " + error); };
        created.onBytesReceived = (data) => this.received(data);
        this.socket = created;
      }
      // Disposed outside the lock so its close event, which takes the state lock, cannot deadlock
      // against this thread.
      if (previous != null) try { previous.Dispose(); } catch { } // every event of it is ignored already
      if (created.Link("wss://" + this.host + ":" + this.port)) created.Open();
      else this.onConsole?.Invoke("NarwalRobot " + this.address + " link rejected, not reconnecting");
    }
    private void opened(CPLLCWS ws) { // opened: introduce on a worker thread
      this.onConsole?.Invoke("NarwalRobot opened " + this.address);
      lock (this.stateLock) {
        // Events of a replaced socket still arrive after it is swapped out; comparing against the
        // current socket keeps them from touching the state.
        if (this.disposed || ws != this.socket) return; // the object is gone, or the socket is no longer the one that open refers to
        this.reconnectTimer?.Dispose(); // a pending reconnect is no longer needed
        this.reconnectTimer = null;
        this.missedBeats = 0;
        this.lastSubscribed = DateTime.MinValue; // a new connection has to subscribe again
      }
      // The introduction sleeps and waits on answers, so it runs on the thread pool rather than
      // blocking the socket's event thread.
      ThreadPool.QueueUserWorkItem((state) => this.introduce(ws)); // no Sleep on the event thread
    }
    private void closed(CPLLCWS ws) { // closed: offline, and a reconnect in ten seconds
      this.onConsole?.Invoke("NarwalRobot closed " + this.address);
      bool wasOnline;
      lock (this.stateLock) {
        if (this.disposed || ws != this.socket) return; // a closed socket that has been replaced says nothing
        wasOnline = this.isOnline;
        this.isOnline = false;
        this.renewTimer?.Dispose(); // drop the renewal tick while down
        this.renewTimer = null;
        this.reconnectTimer?.Dispose();
        // A one-shot timer of ten seconds; connect disposes it again, so at most one reconnect is
        // pending.
        this.reconnectTimer = new SOLNOTECTimer(this.connect, 10, false, false);
      }
      if (wasOnline) this.onOnline?.Invoke(this, false);
    }
    private void introduce(CPLLCWS ws) { // ask the device who it is, then go online
      this.onConsole?.Invoke("NarwalRobot introduce " + this.address);
      lock (this.stateLock) {
        // A second open event on the same socket returns here, so only one introduction runs per
        // socket; a new socket starts its own.
        if (this.introducing == ws) return; // already under way on this socket
        this.introducing = ws;
      }
      try {
        // Up to four rounds of asking; each round ends early once the device id and product key
        // are both known, and stops as soon as the object is disposed, the socket is replaced or
        // the link drops.
        for (int attempt = 0; (attempt < 4) && !this.disposed && (ws == this.socket) && ws.Connected; attempt++) {
          List<string> keys = NarwalTopics.productKeys.Select((row) => row[0]).ToList();
          if (this.productKey.Length > 0) { // the known product key first
            keys.Remove(this.productKey);
            keys.Insert(0, this.productKey);
          }
          NarwalFrame info = null;
          lock (this.talkLock) {
            lock (this.stateLock) {
              this.answers.Clear();
            }
            this.frameArrived.Reset();
            // Topics carry the product key, so with none known every key in the table is tried in
            // turn, a quarter second each; with 21 keys a full sweep takes about five seconds
            // before the three-second tail wait.
            foreach (string key in keys) { // the right product key is the one that draws an answer
              this.send(ws, "device/" + key + "/" + this.deviceId + "/" + NarwalTopics.DeviceInfo, new byte[0]);
              if (this.frameArrived.WaitOne(250) && ((info = this.take(NarwalTopics.DeviceInfo, true)) != null)) break;
            }
            DateTime until = DateTime.UtcNow.AddSeconds(3);
            while ((info == null) && (DateTime.UtcNow < until) && this.frameArrived.WaitOne(until - DateTime.UtcNow)) info = this.take(NarwalTopics.DeviceInfo, true);
          }
          if (info != null) {
            SOLNOTECProto message = info.message();
            string reportedKey = message.text(1).Trim();
            string reportedId = message.text(2).Trim();
            if (reportedId.Length > 0) {
              lock (this.stateLock) {
                // A reported product key wins; an empty one falls back to the key the answering
                // frame was addressed with, and the identity only counts when a device id came
                // back.
                if (reportedKey.Length > 0) this.productKey = reportedKey;
                else if (info.productKey.Length > 0) this.productKey = info.productKey;
                this.deviceId = reportedId;
                this.firmware = message.text(3).Trim();
              }
              break;
            }
          }
          // Broadcasts seen meanwhile may have filled in the identity, which ends the rounds as
          // well; otherwise the introduction is resent to wake the device before the next round.
          if ((this.deviceId.Length > 0) && (this.productKey.Length > 0)) break;
          this.sendIntroduction(ws);
        }
        // Checked before closing so a socket that has since been replaced is never closed from
        // here.
        if (this.disposed || (ws != this.socket)) return;
        if ((this.deviceId.Length == 0) || (this.productKey.Length == 0)) {
          this.onConsole?.Invoke("NarwalRobot " + this.address + " did not identify itself, closing");
          ws.Close(false);
          return;
        }
        this.onConsole?.Invoke("NarwalRobot " + this.address + " is " + this.productKey + " " + this.model + " " + this.deviceId + " " + this.firmware);
        lock (this.stateLock) {
          // Checked again under the lock because the link can close while the identity is logged;
          // going online then would leave a renewal timer running on a dead socket.
          if (this.disposed || (ws != this.socket) || !ws.Connected) return;
          this.isOnline = true;
          this.renewTimer?.Dispose();
          this.renewTimer = new SOLNOTECTimer(this.keepAlive, 15, true, false);
        }
        this.sendIntroduction(ws);
        this.onOnline?.Invoke(this, true);
        // Queued so a slow onReady handler does not hold this thread, and it runs after onOnline
        // has reported true.
        ThreadPool.QueueUserWorkItem((state) => this.onReady?.Invoke(this));
      } catch (Exception ex) {
        this.onException?.Invoke("NarwalRobot introduce", ex);
      } finally {
        lock (this.stateLock) {
          if (this.introducing == ws) this.introducing = null;
        }
      }
    }
    private void received(byte[] data) {
      NarwalFrame frame = NarwalFrame.parse(data);
      if (frame == null) {
        this.onConsole?.Invoke("NarwalRobot " + this.address + " data does not de-code - " + (data?.Length ?? 0) + " bytes");
        return;
      }
      if (frame.isAnswer) { // an answer to one of ours
        this.onConsole?.Invoke("NarwalRobot " + this.address + " <-- " + frame.shortTopic + " " + frame.message());
        lock (this.stateLock) {
          this.answers.Add(frame);
          // Keeps at most twenty uncollected answers, dropping the oldest first.
          if (this.answers.Count > 20) this.answers.RemoveAt(0); // frames no one collects must not pile up
        }
        this.frameArrived.Set();
        return;
      }
      lock (this.stateLock) {
        this.lastHeard = DateTime.UtcNow;
        // A broadcast carries the ids in its topic, so an unidentified robot learns them here; a
        // known device id is never overwritten.
        if ((this.deviceId.Length == 0) && (frame.deviceId.Length > 0)) {
          this.deviceId = frame.deviceId;
          this.productKey = frame.productKey;
        }
      }
      try { this.onBroadcast?.Invoke(this, frame.shortTopic, frame.message()); } catch (Exception ex) { this.onException?.Invoke("NarwalRobot onBroadcast", ex); }
    }
    private void sendIntroduction(CPLLCWS ws) { // the five sends of an introduction, with a short break between each
      this.onConsole?.Invoke("NarwalRobot sendIntroduction " + this.address);
      foreach (Tuple<string, byte[]> step in new[] { Tuple.Create("common/active_app_mode_change", new SOLNOTECProtoWriter().number(1, 1ul).toArray()), Tuple.Create(NarwalTopics.Subscribe, NarwalTopics.subscription()), Tuple.Create(NarwalTopics.Subscribe, new SOLNOTECProtoWriter().number(1, (ulong)NarwalTopics.cSubscribeSeconds).toArray()), Tuple.Create(NarwalTopics.Heartbeat, new SOLNOTECProtoWriter().number(1, 1ul).toArray()), Tuple.Create(NarwalTopics.AppEvent, new byte[0]) }) {
        // The link can drop or the object go away during the pauses, so each step checks again
        // before sending.
        if (this.disposed || !ws.Connected) return; // whatever triggered this may have been superseded by the time we get here
        this.send(ws, this.topic(step.Item1), step.Item2);
        Thread.Sleep(200);
      }
      // Stamped only after all five steps went out, so a cut-short introduction leaves the renewal
      // due.
      lock (this.stateLock) {
        this.lastSubscribed = DateTime.UtcNow;
      }
    }
    private void keepAlive() { // keeps the link reliably
      CPLLCWS ws;
      bool heard;
      bool renew;
      bool reset = false;
      lock (this.stateLock) {
        ws = this.socket;
        if (this.disposed || (ws == null) || !this.isOnline) return; // nothing to keep while the link is down
        heard = (DateTime.UtcNow - this.lastHeard).TotalSeconds < 15;
        // 480 seconds leaves two minutes of margin inside the 600 seconds each subscription lasts.
        renew = (DateTime.UtcNow - this.lastSubscribed).TotalSeconds > 480; // renew well inside the ten minutes the subscription lasts
        if (heard) this.missedBeats = 0;
        else if (++this.missedBeats > 2) { this.missedBeats = 0; reset = true; }
      }
      this.onConsole?.Invoke("NarwalRobot keepAlive " + this.address + " sign-of-life " + heard);
      try {
        if (reset) { ws.Close(false); return; } // and the reconnect introduces again
        // A quiet robot is woken with a full introduction instead of a plain heartbeat.
        if (!heard) { this.sendIntroduction(ws); return; }
        if (renew) {
          this.send(ws, this.topic(NarwalTopics.Subscribe), NarwalTopics.subscription());
          lock (this.stateLock) {
            this.lastSubscribed = DateTime.UtcNow;
          }
        }
        this.send(ws, this.topic(NarwalTopics.Heartbeat), new SOLNOTECProtoWriter().number(1, 1ul).toArray());
      } catch (Exception ex) { this.onException?.Invoke("NarwalRobot keepAlive", ex); }
    }
    public SOLNOTECProto request(string shortTopic, byte[] payload = null, int timeoutSeconds = 5) { // one conversation at a time
      this.onConsole?.Invoke("NarwalRobot request " + this.address + " --> " + shortTopic);
      CPLLCWS ws;
      lock (this.stateLock) {
        ws = this.socket;
      }
      if (this.disposed || (ws == null) || !this.isOnline) return null;
      bool awake;
      lock (this.stateLock) {
        // Five seconds here, stricter than the fifteen of isAwake, so a robot about to go quiet is
        // woken before the question.
        awake = (DateTime.UtcNow - this.lastHeard).TotalSeconds < 5;
      }
      if (!awake) { // quiet: introduce again and wait for it to broadcast
        this.sendIntroduction(ws);
        DateTime wakeUntil = DateTime.UtcNow.AddSeconds(10);
        while (!this.isAwake && (DateTime.UtcNow < wakeUntil) && !this.disposed) Thread.Sleep(300);
      }
      // Clearing the answers and resetting the event inside the talk lock ties every answer
      // collected here to this question alone.
      lock (this.talkLock) {
        Thread.Sleep(100); // a short pause before the question
        lock (this.stateLock) {
          this.answers.Clear();
        }
        this.frameArrived.Reset();
        if (!this.send(ws, this.topic(shortTopic), payload ?? new byte[0])) return null;
        DateTime until = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        // An answer under another topic is still taken, so a device replying under a different
        // short topic is not missed.
        while (DateTime.UtcNow < until) { // our topic first, else any answer
          NarwalFrame answer = this.take(shortTopic, false);
          if (answer != null) return answer.message();
          // The wait wakes on any answer; a false return means the deadline passed with nothing
          // new.
          if (!this.frameArrived.WaitOne(until - DateTime.UtcNow)) break;
        }
        NarwalFrame last = this.take(shortTopic, false);
        if (last != null) return last.message(); // the last of them can land as the wait runs out
        this.onConsole?.Invoke("NarwalRobot " + this.address + " no answer to " + shortTopic);
        return null;
      }
    }
    /// <summary>
    /// With exactOnly set no fallback is made, which the introduction needs so a stray reply is
    /// never read as device info.
    /// </summary>
    private NarwalFrame take(string shortTopic, bool exactOnly) { // oldest reply to that topic, falling back to the oldest reply of any kind
      lock (this.stateLock) {
        NarwalFrame found = this.answers.FirstOrDefault((frame) => frame.shortTopic == shortTopic);
        if ((found == null) && !exactOnly) found = this.answers.FirstOrDefault((frame) => frame.isAnswer);
        if (found != null) this.answers.Remove(found);
        return found;
      }
    }
    public static int result(SOLNOTECProto answer) { // status: 1 success, 2 not applicable, 3 conflict, 4 not ready
      if (answer == null) return 0;
      // A message in field 1 means data rather than a status code; a missing answer gives 0, which
      // is none of the codes.
      if (answer.bytes(1) != null) return NarwalTopics.cSuccess; // an answer carrying a message counts as success
      return answer.integer(1);
    }
    public string topic(string shortTopic) {
      return "device/" + this.productKey + "/" + this.deviceId + "/" + shortTopic;
    }
    private bool send(CPLLCWS ws, string fullTopic, byte[] payload) {
      this.onConsole?.Invoke("NarwalRobot " + this.address + " --> " + fullTopic + " " + (payload?.Length ?? 0) + " bytes");
      if (!ws.Connected) return false;
      ws.SendBytes(NarwalFrame.build(fullTopic, payload));
      return true;
    }
    public void Dispose() {
      this.onConsole?.Invoke("NarwalRobot Dispose " + this.address);
      CPLLCWS ws;
      lock (this.stateLock) {
        this.disposed = true;
        this.renewTimer?.Dispose();
        this.reconnectTimer?.Dispose();
        ws = this.socket;
        this.socket = null;
        this.isOnline = false;
      }
      if (ws != null) try { ws.Dispose(); } catch { }
      // Wakes a waiting request or introduction at once; both then see the disposed flag or an
      // empty answer list.
      this.frameArrived.Set(); // release a request that is still waiting
    }
  }
}
