#!/usr/bin/env python3
"""Stand-in (替代服务) for the servers the WeChat front talks to, which cannot be had here.

One server on 127.0.0.1:8091, Python 3 standard library only, working from stubs/standin-data.json:
  1. WeChat API (api.weixin.qq.com) and WeChat Pay API (api.mch.weixin.qq.com): the paths the project
     calls (token, tickets, menu, template messages, OAuth, jscode2session, member cards, authcodetoopenid).
     Sign-in (OAuth) and payment are plain stand-ins: a code maps to a user of the data.
  2. The CRM interface service: WXHandler.ashx, WeChatInteractiveHandler.ashx, AppHandler.ashx (?service=...),
     answering in the envelope {apiStatus, sysStatus, data, info}.
  3. The SMS SOAP service (ServiceSms.asmx, SendSMS_CY): keeps each message in an outbox, answers "0"
     ("-1" for a wrong account, "-2" for a number on its sms_blocked list).
  4. The TELVOTIX platform's image API (/api/file/uploadFileBase64): checks verifycode, keeps the files.
Everything it receives is kept and served at GET /_received (JSON, newest last); GET /_state shows
what it holds (menu, template queue, cards, SMS outbox); kept files are served at GET /files/<name>.
"""
import base64
import hashlib
import json
import os
import re
import secrets
import threading
import time
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HOST, PORT = "127.0.0.1", int(os.environ.get("STANDIN_PORT", "8091"))
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "standin-data.json"), encoding="utf-8") as f:
    DATA = json.load(f)

LOCK = threading.Lock()
RECEIVED = []                 # every request, newest last
TOKENS = set()                # access_tokens issued (cgi-bin/token)
USER_TOKENS = {}              # OAuth access_token -> user
STATE = {"menu": None, "messages": [], "cards": {}, "sms_outbox": [], "files": {}}
QUEUE = [dict(m) for m in DATA["templateQueue"]]

INVALID_TOKEN = {"errcode": 40001, "errmsg": "invalid credential, access_token is invalid or not latest"}


def app_by_id(appid):
    return next((a for a in DATA["apps"] if a["appId"] == appid), None)


def user_by(**kw):
    return next((u for u in DATA["users"] if all(v and u.get(k) == v for k, v in kw.items())), None)


def member_by(openid="", unionid="", mobile=""):
    for m in DATA["members"]:
        if (openid and openid in (m["openid"], m["mini_openid"])) or (unionid and unionid == m["unionid"]) \
                or (mobile and mobile == m["mobile"]):
            return m
    return None


def envelope(data=None, info="", api_status=0):
    return {"apiStatus": api_status, "sysStatus": 0, "data": data, "info": info, "timestamp": int(time.time())}


def as_json(body):
    try:
        return json.loads(body)
    except ValueError:
        return body.strip()


def app_check(q):
    app = app_by_id(q.get("appid", ""))
    if app is None:
        return {"errcode": 40013, "errmsg": "invalid appid"}
    if app["appsecret"] != q.get("secret", ""):
        return {"errcode": 40125, "errmsg": "invalid appsecret"}
    return None


def followed(openid):
    return any(openid and openid in (u["openid"], u["mini_openid"]) for u in DATA["users"])


# ---------------------------------------------------------------- WeChat API
def wechat(path, q, body):
    if path == "/cgi-bin/token":
        err = app_check(q)
        if err:
            return err
        token = "ACCESS_" + secrets.token_hex(16)
        TOKENS.add(token)
        return {"access_token": token, "expires_in": 7200}
    if path in ("/sns/oauth2/access_token", "/sns/jscode2session"):
        err = app_check(q)
        if err:
            return err
        if path == "/sns/jscode2session":
            user = user_by(js_code=q.get("js_code", ""))
            if user is None:
                return {"errcode": 40029, "errmsg": "invalid code"}
            ans = {"openid": user["mini_openid"], "session_key": user["session_key"]}
            if user["unionid"]:
                ans["unionid"] = user["unionid"]
            return ans
        user = user_by(oauth_code=q.get("code", ""))
        if user is None:
            return {"errcode": 40029, "errmsg": "invalid code"}
        token = "OAUTH_" + secrets.token_hex(16)
        USER_TOKENS[token] = user
        ans = {"access_token": token, "expires_in": 7200, "refresh_token": "REFRESH_" + secrets.token_hex(8),
               "openid": user["openid"], "scope": "snsapi_userinfo"}
        if user["unionid"]:
            ans["unionid"] = user["unionid"]
        return ans
    if path == "/sns/userinfo":
        user = USER_TOKENS.get(q.get("access_token", ""))
        if user is None:
            return INVALID_TOKEN
        if user["openid"] != q.get("openid"):
            return {"errcode": 40003, "errmsg": "invalid openid"}
        ans = {"openid": user["openid"], "nickname": user["nickname"], "sex": user["sex"], "language": "zh_CN",
               "city": "", "province": "", "country": "中国", "headimgurl": user["headimgurl"], "privilege": []}
        if user["unionid"]:
            ans["unionid"] = user["unionid"]
        return ans

    if q.get("access_token") not in TOKENS:
        return INVALID_TOKEN
    req = as_json(body) if body else {}
    if path == "/cgi-bin/ticket/getticket":
        if q.get("type") not in ("jsapi", "wx_card"):
            return {"errcode": 40097, "errmsg": "invalid args"}
        return {"errcode": 0, "errmsg": "ok", "ticket": q["type"].upper() + "_TICKET_" + secrets.token_hex(12), "expires_in": 7200}
    if path == "/cgi-bin/menu/create":
        if not isinstance(req, dict):
            return {"errcode": 47001, "errmsg": "data format error"}
        buttons = req.get("button")
        if not isinstance(buttons, list) or not 1 <= len(buttons) <= 3:
            return {"errcode": 40016, "errmsg": "invalid button size"}
        STATE["menu"] = req
        return {"errcode": 0, "errmsg": "ok"}
    if path.startswith("/cgi-bin/message/"):
        if not isinstance(req, dict):
            return {"errcode": 47001, "errmsg": "data format error"}
        template = req.get("mp_template_msg") if path.endswith("uniform_send") else req
        if not followed(req.get("touser")):
            return {"errcode": 43004, "errmsg": "require subscribe"}
        if not template or not template.get("template_id"):
            return {"errcode": 40037, "errmsg": "invalid template_id"}
        msgid = len(STATE["messages"]) + 1
        STATE["messages"].append({"msgid": msgid, "path": path, "message": req})
        return {"errcode": 0, "errmsg": "ok", "msgid": msgid}
    if path.startswith("/card/"):
        return card(path, req)
    return {"errcode": 40066, "errmsg": "invalid url"}


def card(path, req):
    cards = DATA["cards"]
    if path == "/card/code/decrypt":
        code = cards["encrypt_codes"].get(req.get("encrypt_code", ""))
        if code is None:
            return {"errcode": 40075, "errmsg": "invalid encrypt code"}
        return {"errcode": 0, "errmsg": "ok", "code": code}
    if path == "/card/membercard/activate/geturl":
        if req.get("card_id") != cards["card_id"]:
            return {"errcode": 40073, "errmsg": "invalid card id"}
        return {"errcode": 0, "errmsg": "ok", "url": "https://mp.weixin.qq.com/bizmall/activatemembercard?action=preshow&&encrypt_card_id="
                + base64.urlsafe_b64encode(req["card_id"].encode()).decode() + "&outer_str=" + req.get("outer_str", "") + "#wechat_redirect"}
    if path == "/card/membercard/activatetempinfo/get":
        info = cards["activate_tickets"].get(req.get("activate_ticket", ""))
        if info is None:
            return {"errcode": 40097, "errmsg": "invalid activate_ticket"}
        return {"errcode": 0, "errmsg": "ok", "info": info}
    if path in ("/card/membercard/activate", "/card/membercard/unactivate"):
        if req.get("code") not in cards["codes"] or req.get("card_id") != cards["card_id"]:
            return {"errcode": 40056, "errmsg": "invalid serial code"}
        if path.endswith("/unactivate"):
            STATE["cards"][req["code"]] = {"active": False}
        else:
            STATE["cards"][req["code"]] = {"active": True, "membership_number": req.get("membership_number", "")}
        return {"errcode": 0, "errmsg": "ok"}
    return {"errcode": 40066, "errmsg": "invalid url"}


def pay_sign(fields, key):
    s = "&".join("%s=%s" % (k, v) for k, v in sorted(fields.items()) if k != "sign" and v != "")
    return hashlib.md5((s + "&key=" + key).encode("utf-8")).hexdigest().upper()


def wechat_pay(body):
    def xml(fields):
        return "<xml>" + "".join("<%s><![CDATA[%s]]></%s>" % (k, v, k) for k, v in fields.items()) + "</xml>"
    try:
        fields = {e.tag: (e.text or "") for e in ET.fromstring(body)}
    except ET.ParseError:
        return xml({"return_code": "FAIL", "return_msg": "XML格式错误"})
    key = DATA["pay"]["mch_keys"].get(fields.get("mch_id"))
    if key is None:
        return xml({"return_code": "FAIL", "return_msg": "商户号不存在"})
    if fields.get("sign") != pay_sign(fields, key):
        return xml({"return_code": "FAIL", "return_msg": "签名错误"})
    ans = {"return_code": "SUCCESS", "return_msg": "OK", "mch_id": fields["mch_id"], "nonce_str": secrets.token_hex(8)}
    openid = DATA["pay"]["auth_codes"].get(fields.get("auth_code"))
    if openid is None:
        ans.update({"result_code": "FAIL", "err_code": "AUTHCODEEXPIRE", "err_code_des": "二维码已过期，请用户在微信上刷新后再试"})
    else:
        ans.update({"result_code": "SUCCESS", "openid": openid})
    ans["sign"] = pay_sign(ans, key)
    return xml(ans)


# ---------------------------------------------------------------- CRM interface service
def answer_xml(answer):
    text = answer["item"].get("sText", "")
    return ("<xml><ToUserName><![CDATA[<zy>fromusername</zy>]]></ToUserName><FromUserName><![CDATA[<zy>tousername</zy>]]>"
            "</FromUserName><CreateTime><zy>tp_time</zy></CreateTime><MsgType><![CDATA[text]]></MsgType>"
            "<Content><![CDATA[" + text + "]]></Content></xml>")


def crm(handler, service, body):
    req = as_json(body)
    if handler == "AppHandler.ashx":
        method = req.get("method", "") if isinstance(req, dict) else ""
        if method not in DATA["app_methods"]:
            return envelope(info="未知的接口方法:" + method, api_status=1)
        return envelope({"method": method, "result": DATA["app_methods"][method]})
    if not service:
        return envelope({"handler": handler, "time": time.strftime("%Y-%m-%d %H:%M:%S")}, "CRM接口服务连接正常")
    time.sleep(DATA["slow_services"].get(service, 0))
    name = service.split(".", 1)[-1]
    publicid = str(req.get("publicid", req.get("publicId", "")) if isinstance(req, dict) else req)
    answers = DATA["answers"].get(publicid, {"keyWord": []})["keyWord"]
    if name == "getMenuDefine":
        return envelope(DATA["menus"].get(publicid, {"EventKey": []}))
    if name == "getAnswerList":
        return envelope({"keyWord": answers})
    if name in ("makeAnswerInfoData", "submitKeyWord", "submitFollow", "submitCancelFollow", "submitMenuClickRecord",
                "getBuyCouponOrderRecords", "AutoTask"):
        return envelope([] if name in ("getBuyCouponOrderRecords", "AutoTask") else None)
    if name in ("submitKeyWordLoadBalance", "submitSubscribeLoadBalance"):
        answers = DATA["answers"].get("1")["keyWord"]
        if name == "submitSubscribeLoadBalance":
            hit = [a for a in answers if a["iType"] == 2]
        else:
            hit = [a for a in answers if a["sAsk"] in req.get("sQust", "")] or [a for a in answers if a["iType"] == 3]
        return envelope(dict(hit[-1], sAnswer=answer_xml(hit[-1])) if hit else None)
    if name == "WeChatGetappIdParam":
        app = next((a for a in DATA["apps"] if str(a["publicId"]) == publicid and a["publicId"]), None)
        if app is None:
            return envelope(info="公众号不存在:" + publicid, api_status=1)
        return envelope(app)
    if name in ("submitSendMessage", "submitCentUsedSendMessage"):
        member = member_by(openid=req.get("OpenId", ""))
        if member is None or str(member["vipId"]) != req.get("MemberId"):
            return envelope(info="会员不存在", api_status=1)
        data = dict(req, CardCode=req.get("CardCode") or member["vipNo"])
        data["vipType" if name == "submitSendMessage" else "vipName"] = \
            req.get("vipType") or req.get("vipName") or member["viptype" if name == "submitSendMessage" else "name"]
        return envelope(data)
    if name == "getSendMessageUrl":
        return envelope({"url": DATA["sendMessageUrl"].get(publicid, "")})
    if name == "getCRMSendMessage":
        act = DATA["activities"].get(str(req.get("activityid")))
        if act is None:
            return envelope(info="活动不存在", api_status=1)
        post = {"touser": req.get("touser", ""), "template_id": act["template_id"], "url": act["url"], "data": act["data"]}
        return envelope({"touser": post["touser"], "template_id": act["template_id"], "poststr": json.dumps(post, ensure_ascii=False)})
    if name == "getSendTemplateMessageList":
        return envelope([m for m in QUEUE if m["publicid"] == publicid and m["status"] == 0])
    if name == "updateSendTemplateMessage":
        msg = next((m for m in QUEUE if m["billId"] == req.get("billId")), None)
        if msg is None:
            return envelope(info="推送记录不存在", api_status=1)
        msg["status"] = req.get("status")
        return envelope()
    if name in ("CheckWeChatVipInfo", "CheckWeChatVipInfoByMobile", "getVipInfo"):
        data = req.get("data") or {}
        data = json.loads(data) if isinstance(data, str) else data
        member = member_by(mobile=data.get("phonenumber", "")) if name.endswith("ByMobile") else \
            member_by(openid=req.get("openid") or data.get("openid", ""), unionid=req.get("unionid") or data.get("unionid", ""))
        if member is None:
            return envelope(info="会员不存在", api_status=1)
        if name == "getVipInfo":
            return envelope({"vipId": member["vipId"], "vipNo": member["vipNo"], "name": member["name"], "cent": member["cent"],
                             "openid": req.get("openid"), "unionid": req.get("unionid"), "publicid": req.get("publicid")})
        return envelope({"vipId": member["vipId"], "unionid": member["unionid"], "openid": member["openid"]})
    if name in ("submitBuyCouponUnifiedorder", "submitBuyCodeCouponUnifiedorder"):
        return envelope({"orderNo": "CP" + time.strftime("%Y%m%d%H%M%S") + secrets.token_hex(2), "openid": req.get("openid")})
    return envelope(info="服务不存在:" + service, api_status=1)


# ---------------------------------------------------------------- SMS SOAP service
def sms(body, action):
    op = action.strip('"').rsplit("/", 1)[-1]
    ns = {"s": "http://schemas.xmlsoap.org/soap/envelope/", "t": "http://tempuri.org/"}
    if op != "SendSMS_CY":
        return soap("<s:Fault><faultcode>s:Client</faultcode><faultstring>不支持的操作:" + op + "</faultstring></s:Fault>")
    node = ET.fromstring(body).find("s:Body/t:SendSMS_CY", ns)
    field = lambda n: (node.findtext("t:" + n, "", ns) if node is not None else "")
    if DATA["sms_accounts"].get(field("_loginName")) != field("_loginCode") or not field("_loginName"):
        result = "-1"
    elif field("_mobiles") in DATA["sms_blocked"]:
        result = "-2"
    else:
        STATE["sms_outbox"].append({"mobiles": field("_mobiles"), "content": field("_smsContent"),
                                    "sendTime": field("_sendTime"), "account": field("_loginName")})
        result = "0"
    return soap('<SendSMS_CYResponse xmlns="http://tempuri.org/"><SendSMS_CYResult>' + result + "</SendSMS_CYResult></SendSMS_CYResponse>")


def soap(inner):
    return ('<?xml version="1.0" encoding="utf-8"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/">'
            "<s:Body>" + inner + "</s:Body></s:Envelope>")


# ---------------------------------------------------------------- TELVOTIX image API
def telvotix(q, body):
    secret = DATA["telvotix_secret"]
    signed = re.sub(r'\s*,"files"\s*:\s*\[\s*\S+\]', "", body, flags=re.I)
    if q.get("verifycode", "") != hashlib.md5((secret + signed + secret).encode("utf-8")).hexdigest().upper():
        return {"RetCode": "1004", "RetMsg": "签名验证失败", "Data": None}
    urls = []
    for info in json.loads(body).get("data") or []:
        for i, content in enumerate(info.get("files") or []):
            name = "%s_%d_%s" % (secrets.token_hex(4), i, os.path.basename(info.get("fileName") or "file"))
            STATE["files"][name] = base64.b64decode(content)
            urls.append("http://%s:%d/files/%s" % (HOST, PORT, name))
    if not urls:
        return {"RetCode": "1005", "RetMsg": "文件数据缺失", "Data": None}
    return {"RetCode": "0", "RetMsg": "", "Data": {"fileUrls": urls}}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        pass

    def reply(self, status, body, ctype="application/json; charset=utf-8"):
        data = body if isinstance(body, bytes) else (body if isinstance(body, str) else json.dumps(body, ensure_ascii=False)).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.handle_any("")

    def do_POST(self):
        self.handle_any(self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8", "replace"))

    def handle_any(self, body):
        url = urlsplit(self.path)
        path = url.path
        q = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        if path == "/_received":
            with LOCK:
                return self.reply(200, RECEIVED)
        if path == "/_state":
            with LOCK:
                return self.reply(200, {k: v for k, v in STATE.items() if k != "files"} | {"templateQueue": QUEUE})
        if path.startswith("/files/"):
            content = STATE["files"].get(path[len("/files/"):])
            return self.reply(200 if content is not None else 404, content or b"", "application/octet-stream")
        with LOCK:
            RECEIVED.append({"method": self.command, "path": path, "query": q, "body": body, "time": time.time()})
        handler = path.rsplit("/", 1)[-1]
        if handler in ("WXHandler.ashx", "WeChatInteractiveHandler.ashx", "AppHandler.ashx"):
            return self.reply(200, crm(handler, q.get("service", ""), body))
        with LOCK:
            if path == "/ServiceSms.asmx":
                return self.reply(200, sms(body, self.headers.get("SOAPAction", "")), "text/xml; charset=utf-8")
            if path == "/api/file/uploadFileBase64":
                return self.reply(200, telvotix(q, body))
            if path == "/tools/authcodetoopenid":
                return self.reply(200, wechat_pay(body), "text/xml; charset=utf-8")
            return self.reply(200, wechat(path, q, body))


if __name__ == "__main__":
    server = ThreadingHTTPServer((HOST, PORT), Handler)
    server.daemon_threads = True
    print("stand-in listening on http://%s:%d" % (HOST, PORT), flush=True)
    server.serve_forever()
