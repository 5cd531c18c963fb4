// fpHost bridge, injected by FpHostChannel into every document of the student WebView2.
// Requests go to the host as {kind:"req", id, method:"fpHost.<name>", params}; the host answers
// {kind:"res", id, ok, result | code, message} and pushes {kind:"evt", topic, payload} to topics
// the page subscribed to. Every envelope is sent as a JSON string.
(function () {
  "use strict";
  var webview = window.chrome && window.chrome.webview;
  if (!webview || window.fpHost) return;

  var nextId = 1;
  var pending = {};
  var handlers = {};

  function send(envelope) {
    webview.postMessage(JSON.stringify(envelope));
  }

  function request(method, params) {
    var id = "fp-" + nextId++;
    return new Promise(function (resolve, reject) {
      pending[id] = { resolve: resolve, reject: reject };
      send({ kind: "req", id: id, method: "fpHost." + method, params: params || {} });
    });
  }

  webview.addEventListener("message", function (event) {
    var message = event.data;
    if (typeof message === "string") {
      try { message = JSON.parse(message); } catch (e) { return; }
    }
    if (!message || typeof message !== "object") return;
    if (message.kind === "res" && pending[message.id]) {
      var call = pending[message.id];
      delete pending[message.id];
      if (message.ok) {
        call.resolve(message.result);
      } else {
        var error = new Error(message.message || message.code);
        error.code = message.code;
        call.reject(error);
      }
    } else if (message.kind === "evt" && handlers[message.topic]) {
      handlers[message.topic].forEach(function (handler) {
        try { handler(message.payload); } catch (e) { console.error(e); }
      });
    }
  });

  window.fpHost = {
    request: request,
    info: function () { return request("info"); },
    getCheckinConsentScope: function (expectedClientId) {
      return request("getCheckinConsentScope", { expectedClientId: expectedClientId });
    },
    // Consent goes as the ALVATO_PROCTORING message; the host answers with id "checkin-consent".
    confirmCheckinConsent: function (payload) {
      return new Promise(function (resolve, reject) {
        pending["checkin-consent"] = { resolve: resolve, reject: reject };
        send({ type: "ALVATO_PROCTORING", action: "CONSENT_CONFIRMED", payload: payload });
      });
    },
    login: function (token) { return request("login", { token: token }); },
    setAuthToken: function (token) { return request("setAuthToken", { token: token }); },
    clearAuthToken: function () { return request("clearAuthToken"); },
    setFocusTimeControlPolicy: function (policy) { return request("setFocusTimeControlPolicy", policy); },
    setProctoringPolicyControl: function (policy) { return request("setProctoringPolicyControl", policy); },
    setLocalForwarderCandidates: function (origins) {
      return request("setLocalForwarderCandidates", { origins: origins });
    },
    setFocusTimeMediaRouteContext: function (context) { return request("setFocusTimeMediaRouteContext", context); },
    getFocusTimeRealtimePis: function () { return request("getFocusTimeRealtimePis"); },
    setScreenLockState: function (locked, reason) {
      return request("setScreenLockState", { locked: locked, reason: reason });
    },
    escapeLockdown: function (passcode) { return request("escapeLockdown", { passcode: passcode }); },
    requestProctorStream: function (teacherId, sessionId) {
      return request("requestProctorStream", { teacherId: teacherId, sessionId: sessionId });
    },
    reportClientEvent: function (clientEvent) { return request("reportClientEvent", clientEvent); },
    // Topics: policyChanged, behaviorEvent, streamQuality, consentChanged, proctoringSeatClaimed,
    // programConfigRefreshRequested, checkinContextChanged.
    subscribe: function (topic, handler) {
      return request("subscribe", { topic: topic }).then(function (result) {
        (handlers[topic] = handlers[topic] || []).push(handler);
        return function () {
          handlers[topic] = (handlers[topic] || []).filter(function (h) { return h !== handler; });
          return request("unsubscribe", { topic: topic, token: result.token });
        };
      });
    }
  };
})();
