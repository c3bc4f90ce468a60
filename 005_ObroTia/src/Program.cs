/*
 * Reads one JSON request from standard input, checks it, runs one e-document operation against a
 * SOAP web service and writes one JSON object back, with exit code 0 on success and 1 on failure.
 * Main sends the request first to an operation family (receipts, credit checks, sent documents,
 * dispatch, outgoing invoices) and otherwise to a handler picked by the Provider value. Each
 * handler builds a WCF client with Binding, adds credentials as HTTP headers or as message
 * credentials, checks the reply's codes and counts, and maps reply objects to string dictionaries
 * through Header, Get and Str. Every client is aborted in a finally block. Any failure becomes an
 * exception that TransportError turns into fixed text, prefixed by OperationLabel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Serialization;
using ObroTia.DespatchQueryWS;
using ObroTia.DespatchWS;
using ObroTia.EArchiveInvoiceWS;
using ObroTia.EArchiveVoucherWS;
using ObroTia.EAdisyonWS;
using ObroTia.GibCanliEfaturaServisi;

using ObroTia.InvoiceWsEdm;
using ObroTia.InvoiceWS;
using ObroTia.QueryDocumentWS;

using ObroTia.Uyumsoft;
using ObroTia.UyumsoftDespatch;

/// <summary>
/// Holds no instance state; the serializer below is the only static state, shared by request
/// parsing, result output and the internet-sales JSON in UyumsoftOutgoing.
/// </summary>
public static class ElectronicBridge {
  /// <summary>
  /// MaxJsonLength of 60,000,000 matches the request-length check in Main, so any request that
  /// passes that check is not refused by the serializer for its size. RecursionLimit 100 caps how
  /// deeply nested the JSON may be.
  /// </summary>
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 60000000, RecursionLimit = 100 };

  /// <summary>
  /// Marks messages that are written here to be shown to the user. TransportError returns their
  /// Message unchanged, while every other exception type is replaced by fixed text.
  /// </summary>
  private sealed class ElectronicResponseException : Exception {
    internal ElectronicResponseException(string message): base(message) { }
  }

  /// <summary>
  /// input is declared outside the try so that the catch block can still build the operation label
  /// and the masking list from whatever was parsed before the failure. If parsing itself fails,
  /// input stays null and both helpers handle that.
  /// </summary>
  public static int Main(string[] args) {
    BridgeInput input = null;
    try {
      // UTF8Encoding(false) writes no byte-order mark, so the first character the caller reads is
      // the opening brace of the JSON result.
      var encoding = new UTF8Encoding(false);
      Console.InputEncoding = Encoding.UTF8;
      Console.OutputEncoding = encoding;
      // The self-test path makes no network call. It checks that EdmTaxpayerRows keeps
      // ALIAS_CREATION_TIME as the same string through Header and Str, and that XmlSerializer can
      // build a serializer for QueryInboxDocumentRequest, because the XmlSerializer constructor
      // throws for a type it cannot map. It then prints the full names of three service types.
      if (args.Contains("--self-test")) {
        var fixtureRows = EdmTaxpayerRows(new[] { new GIBUSER { ALIAS = "fixture", ALIAS_CREATION_TIME = "2026-11-25T12:13:14" } });
        if (Convert.ToString(fixtureRows[0]["ALIAS_CREATION_TIME"]) != "2026-11-25T12:13:14")
          throw new Exception("EDM alias creation time lost.");
        var serializedType = typeof(QueryInboxDocumentRequest);
        new XmlSerializer(serializedType);
        Console.Write(Json.Serialize(new { success = true, value = new[] { serializedType.FullName, typeof(LoginRequest).FullName, typeof(InboxInvoiceQueryModel).FullName } }));
        return 0;
      }
      var inputText = Console.In.ReadToEnd();
      // The length is counted in UTF-16 characters. Longer input throws ArgumentException, which
      // TransportError reports as invalid parameters.
      if (inputText.Length > 60000000) throw new ArgumentException();
      input = Json.Deserialize<BridgeInput>(inputText);
      // Validate runs before any dispatch, so an unknown operation or a malformed endpoint fails
      // before a client is created.
      Validate(input);
      object result;
      // The order matters. Operation families are tested before Provider, so for example
      // "sendInvoice" always reaches Outgoing whatever the provider is. Only "list", "download",
      // "respond", "send" and "status" fall through to the per-provider handlers, and each handler
      // then rejects the operations it does not support.
      if (input.Operation == "testList") result = TestList(input);
      else if (IsReceipt(input.Operation)) result = Receipt(input);
      else if (IsTool(input.Operation)) result = Tool(input);
      else if (IsSentArchive(input.Operation)) result = SentArchive(input);
      else if (IsDispatch(input.Operation)) result = Dispatch(input);
      else if (IsOutgoing(input.Operation)) result = Outgoing(input);
      else if (input.Provider == "smart") result = Smart(input);
      else if (input.Provider == "edm") result = Edm(input);
      else if (input.Provider == "uyumsoft") result = Uyumsoft(input);
      else if (input.Provider == "gib") result = Gib(input);
      else throw new ArgumentException();
      // Handlers return anonymous objects or string dictionaries. Both serialize to JSON objects
      // under "value".
      Console.Write(Json.Serialize(new { success = true, value = result }));
      return 0;
    } catch (Exception error) {
      // The error string is the label plus the translated message, for example "E-Fatura ·
      // Gönderim: " followed by the timeout text. Raw exception messages appear only for
      // ElectronicResponseException.
      Console.Write(Json.Serialize(new { success = false, error = OperationLabel(input) + TransportError(error, input) }));
      return 1;
    }
  }

  static string OperationLabel(BridgeInput input) {
    if (input == null) return "";
    var operation = input.Operation ?? "";
    // The Archive flag takes priority over the operation name. For example, Archive true with
    // "sendDispatch" gives "E-Arşiv". The "Dispatch" match ignores case, but the "receipt" prefix
    // match is case-sensitive, and any other operation counts as an e-invoice.
    var type = input.Archive ? "E-Arşiv" :
      operation.IndexOf("Dispatch", StringComparison.OrdinalIgnoreCase) >= 0 ? "E-İrsaliye" :
      operation.StartsWith("receipt", StringComparison.Ordinal) ? "E-Makbuz" : "E-Fatura";
    string local;
    switch (input.Operation) {
      case "validateInvoice": local = "Belge kontrolü (XML)"; break;
      case "sendInvoice": case "send": case "sendDispatch": case "receiptSend": local = "Gönderim"; break;
      case "updateDispatch": case "receiptUpdate": local = "Gönderim güncelleme"; break;
      case "outgoingStatus": case "status": case "receiptQuery": local = "Durum sorgusu"; break;
      case "users": case "dispatchUsers": case "taxpayerLabels": local = "Mükellef / etiket kontrolü"; break;
      // Operations not listed here, such as "list", "download" or "sentQuery", get no prefix at
      // all, not even a document type.
      default: return "";
    }
    return type + " · " + local + ": ";
  }

  /// <summary>
  /// Turns free provider text into a short single-line detail. Text that is blank, longer than
  /// 16,000 characters, starts like JSON, or contains a tag of one of the listed element names is
  /// replaced whole by a fixed notice. Anything else has request values, addresses, paths and
  /// key=value tails masked, whitespace collapsed, and its length capped.
  /// </summary>
  static string SafeProviderDetail(string value, BridgeInput input) {
    if (string.IsNullOrWhiteSpace(value)) return "";
    // A provider response must never be able to echo the submitted document or
    // credentials back to the caller.
    if (value.Length > 16000 ||
      value.TrimStart().StartsWith("{") || value.TrimStart().StartsWith("[") ||
      Regex.IsMatch(value, @"<\s*[!?/]?\s*(?:[\w.-]+:)?(?:Invoice|CreditNote|DespatchAdvice|Envelope|Header|Body|html|script)\b", RegexOptions.IgnoreCase))
      return "Entegratör ayrıntısı belge veya bağlantı içeriği içerdiğinden gösterilmedi.";
    // Content is the base64 document itself, so a provider reply that quotes the submitted payload
    // gets it masked too.
    var secrets = new[] { input.Username, input.Password, input.Endpoint, input.InvoiceEndpoint, input.Content };
    // Values over 16,000 characters are skipped. Longest values are replaced first, so a value
    // that contains a shorter one is masked whole before the shorter one can split it; for
    // example, a username "abc123" is replaced before a password "abc".
    foreach (var raw in secrets.Where(v => !string.IsNullOrEmpty(v) && v.Length <= 16000).OrderByDescending(v => v.Length)) {
      // Each value is also matched in its URL-escaped, XML-escaped and UTF-8 base64 forms.
      // Distinct drops forms that equal the raw text, such as for a plain alphanumeric value.
      // Regex.Escape makes every form a literal pattern, and matching ignores case.
      foreach (var variant in new[] { raw, Uri.EscapeDataString(raw), SecurityElement.Escape(raw), Convert.ToBase64String(Encoding.UTF8.GetBytes(raw)) }.Distinct()) {
        value = Regex.Replace(value, Regex.Escape(variant), "[gizlendi]", RegexOptions.IgnoreCase);
      }
    }
    // WSDL/XSD catalog references are part of provider diagnostics even when
    // they contain a host name. Keep the schema identity and hide its host.
    value = Regex.Replace(value, @"\{https?://[^\s{}<>]+\}([A-Za-z_][A-Za-z0-9_.-]{0,127})(?=[\s.,;:!?)]|$)", "{[adres gizlendi]}$1");
    value = Regex.Replace(value, @"(?i)\b(?:https?://|www\.)[^\s<>]+", "[adres gizlendi]");
    // Masks Windows drive paths such as C:\ and UNC paths starting with two backslashes, up to the
    // end of the line or the next angle bracket, so a path containing spaces is masked whole.
    value = Regex.Replace(value, @"(?i)(?:[a-z]:\\|\\\\)[^\r\n<>]+", "[yol gizlendi]");
    // Once a listed key word is followed by ':' or '=', everything after it is removed, newlines
    // included. For example, "Login failed: server=db1;uid=x" becomes "Login failed: [bağlantı
    // bilgisi gizlendi]". The \b keeps a word such as "observer=" from matching.
    value = Regex.Replace(value, @"(?i)\b(?:password|passwd|pwd|parola|şifre|sifre|username|user\s*id|uid|authorization|access[_ -]?token|api[_ -]?key|connection\s*string|data\s*source|initial\s*catalog|server|database|client[_ -]?secret)\s*[:=][\s\S]*", "[bağlantı bilgisi gizlendi]");
    // Control characters are turned into spaces only after masking, so a multi-line path or key
    // tail has already been cut at its line end above.
    value = Regex.Replace(value, @"[\x00-\x1f\x7f]+", " ");
    value = Regex.Replace(value, @"\s+", " ").Trim();
    // The cap of 1,500 characters is applied after whitespace is collapsed, and an ellipsis marks
    // text that was cut.
    return value.Length <= 1500 ? value : value.Substring(0, 1500) + "…";
  }

  /// <summary>
  /// Builds, but does not throw, the user-facing rejection; callers throw the returned exception.
  /// The code is shown only when it is 1 to 10 ASCII digits. Explanation and cause each pass
  /// through SafeProviderDetail, and empty or identical results are dropped. For example, code
  /// "101" with the same explanation and cause "X" gives "... Yanıt kodu: 101. Açıklama: X".
  /// </summary>
  static Exception ProviderRejection(string code, string explanation, string cause, BridgeInput input) {
    var safeCode = !string.IsNullOrEmpty(code) && code.Length <= 10 && code.All(c => c >= '0' && c <= '9');
    var parts = new[] { SafeProviderDetail(explanation, input), SafeProviderDetail(cause, input) }.Where(v => v.Length > 0).Distinct().ToArray();
    return new ElectronicResponseException(
      "Entegratör işlemi kabul etmedi." + (safeCode ? " Yanıt kodu: " + code + "." : "") + " " +
      (parts.Length == 0 ? "Entegratör açıklama döndürmedi." : "Açıklama: " + string.Join(" · ", parts)));
  }

  /// <summary>
  /// The checks run from the most specific type to the most general. FaultException,
  /// EndpointNotFoundException, ProtocolException and the two security exceptions all derive from
  /// CommunicationException, so testing that base type first would hide their messages.
  /// </summary>
  static string TransportError(Exception error, BridgeInput input) {
    if (error is ElectronicResponseException) return error.Message;
    // A timeout can occur after the service has already accepted a send, so the text tells the
    // user to check the status rather than send again.
    if (error is TimeoutException) return "Entegratör zaman aşımı. Gönderim sonucu belirsiz olabilir; yeniden göndermeden durumunu kontrol edin.";
    if (error is System.ServiceModel.Security.MessageSecurityException ||
      error is System.ServiceModel.Security.SecurityNegotiationException)
      return "Entegratör kimlik doğrulama veya güvenli bağlantı işlemi başarısız. Şirket bağlantı tanımlarını ve sertifikayı kontrol edin.";
    if (error is FaultException) {
      var fault = (FaultException)error;
      // Without parsed input there is no value list to mask with, so the fault reason is dropped
      // rather than shown unmasked.
      var reason = input == null ? "" : SafeProviderDetail(fault.Reason == null ? "" : fault.Reason.ToString(), input);
      return "Entegratör SOAP işlemini reddetti." + (reason.Length == 0 ? " Entegratör açıklama döndürmedi." : " Açıklama: " + reason) +
        " Servis yetkilerini ve entegratör kayıtlarını kontrol edin.";
    }
    if (error is EndpointNotFoundException)
      return "Entegratör servis adresine ulaşılamadı. Şirket bağlantı tanımlarını ve ağ erişimini kontrol edin.";
    if (error is ProtocolException)
      return "Entegratör beklenen SOAP yanıtını döndürmedi. Servis adresini ve servis erişim yetkilerini kontrol edin.";
    if (error is CommunicationException)
      return "Entegratör bağlantısı tamamlanamadı. Gönderim çağrıldıysa sonuç belirsiz olabilir; yeniden göndermeden durumunu kontrol edin.";
    // Covers Validate failures, explicit unsupported-operation throws, ArgumentNullException (for
    // example from DateTime.Parse or new Uri on a missing value), and FormatException from bad
    // base64 or date text.
    if (error is ArgumentException || error is FormatException)
      return "E-dönüşüm bağlantı/işlem parametreleri geçersiz.";
    // InvalidOperationException is thrown throughout when a reply fails its checks, and
    // XmlSerializer.Deserialize wraps its errors in it. XmlException comes from loading request or
    // reply XML.
    if (error is InvalidOperationException || error is XmlException)
      return "Entegratör yanıtı doğrulanamadı veya belge içeriği işlenemedi. İşlem sonucu için entegratör kayıtlarını kontrol edin.";
    // Catches everything else, such as a null or index error while reading an unexpected reply
    // shape.
    return "E-dönüşüm bağlantı bileşeni işlemi tamamlayamadı. Servis ve bileşen kurulumunu kontrol edin.";
  }

  /// <summary>
  /// Allows only the operation names that some handler accepts. Endpoints are optional here, but
  /// any that is given must be an absolute http or https URI with no user info and no fragment. A
  /// "respond" request needs "KABUL" or "RED", and "RED" also needs a non-blank Explanation.
  /// </summary>
  static void Validate(BridgeInput input) {
    if (input == null || (input.Operation != "list" && input.Operation != "download" && input.Operation != "respond" && input.Operation != "send" && input.Operation != "status" && !IsOutgoing(input.Operation) && !IsDispatch(input.Operation) && !IsSentArchive(input.Operation) && !IsTool(input.Operation) && !IsReceipt(input.Operation) && input.Operation != "testList")) throw new ArgumentException();
    // Empty endpoints are skipped here. If a handler later needs one, new Uri in Binding throws
    // ArgumentNullException or UriFormatException, which both map to the invalid-parameters
    // message.
    foreach (var raw in new[] { input.Endpoint, input.InvoiceEndpoint }.Where(v => !string.IsNullOrEmpty(v))) {
      Uri uri;
      if (!Uri.TryCreate(raw, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment)) throw new ArgumentException();
    }
    if (input.Operation == "respond" && ((input.Response != "KABUL" && input.Response != "RED") || (input.Response == "RED" && string.IsNullOrWhiteSpace(input.Explanation)))) throw new ArgumentException();
  }

  /// <summary>
  /// Builds one of two binding shapes. With soap12 it is a custom SOAP 1.2 binding with a UTF-8
  /// text encoder over HTTP or HTTPS, chosen by the URI scheme. Otherwise it is a SOAP 1.1
  /// BasicHttpBinding. Both use a 30,000,000-byte message and string quota and 60-second open, send
  /// and receive timeouts.
  /// </summary>
  static Binding Binding(string endpoint, bool messageCredentials = false, bool soap12 = false) {
    var uri = new Uri(endpoint);
    var timeout = TimeSpan.FromSeconds(60);
    if (soap12) {
      TransportBindingElement transport = uri.Scheme == Uri.UriSchemeHttps ? (TransportBindingElement)new HttpsTransportBindingElement() : new HttpTransportBindingElement();
      transport.MaxReceivedMessageSize = 30000000;
      var encoder = new TextMessageEncodingBindingElement(MessageVersion.Soap12, Encoding.UTF8);
      encoder.ReaderQuotas.MaxArrayLength = 30000000;
      encoder.ReaderQuotas.MaxStringContentLength = 30000000;
      var custom = new CustomBinding(encoder, transport);
      custom.OpenTimeout = timeout;
      custom.SendTimeout = timeout;
      custom.ReceiveTimeout = timeout;
      return custom;
    }
    // HTTPS uses transport security, or transport plus a message-level user name when
    // messageCredentials is set; HTTP uses none. MaxBufferSize is set equal to
    // MaxReceivedMessageSize because buffered BasicHttpBinding requires the two to match.
    var binding = new BasicHttpBinding(uri.Scheme == Uri.UriSchemeHttps ? (messageCredentials ? BasicHttpSecurityMode.TransportWithMessageCredential : BasicHttpSecurityMode.Transport) : BasicHttpSecurityMode.None) { MaxReceivedMessageSize = 30000000, MaxBufferSize = 30000000, OpenTimeout = timeout, SendTimeout = timeout, ReceiveTimeout = timeout };
    binding.ReaderQuotas.MaxArrayLength = 30000000;
    binding.ReaderQuotas.MaxStringContentLength = 30000000;
    if (messageCredentials) binding.Security.Message.ClientCredentialType = BasicHttpMessageCredentialType.UserName;
    return binding;
  }

  /// <summary>
  /// Sends the credentials as plain HTTP headers named Username and Password. Callers must store
  /// the property in OperationContext.Current inside an OperationContextScope before the service
  /// call; it applies only to calls made within that scope.
  /// </summary>
  static HttpRequestMessageProperty Headers(BridgeInput input) {
    var property = new HttpRequestMessageProperty();
    property.Headers["Username"] = input.Username;
    property.Headers["Password"] = input.Password;
    return property;
  }

  /// <summary>
  /// Reads a public property by exact, case-sensitive name from the runtime type, then a public
  /// field, and returns null when the target is null or neither member exists. Callers therefore
  /// receive null, not an error, for a misspelled name.
  /// </summary>
  static object Get(object target, string name) {
    if (target == null) return null;
    var property = target.GetType().GetProperty(name);
    if (property != null) return property.GetValue(target, null);
    var field = target.GetType().GetField(name);
    return field == null ? null : field.GetValue(target);
  }

  /// <summary>
  /// A DateTime becomes invariant "yyyy-MM-ddTHH:mm:ss" with no offset or fraction. Other values
  /// use invariant formatting, so 12.5m becomes "12.5", and null becomes an empty string.
  /// </summary>
  static string Str(object value) {
    if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
  }
  /// <summary>
  /// Every requested name gets a key, with an empty string when the member is missing or null, so
  /// the caller always sees the same set of columns. A repeated name simply overwrites its earlier
  /// entry.
  /// </summary>
  static Dictionary<string, object> Header(object source, params string[] names) {
    var result = new Dictionary<string, object>();
    foreach (var name in names) result[name] = Str(Get(source, name));
    return result;
  }
  /// <summary>
  /// A null or zero-length payload counts as a failed download and is never returned as an empty
  /// base64 string.
  /// </summary>
  static string Bytes(byte[] value) { if (value == null || value.Length == 0) throw new InvalidOperationException(); return Convert.ToBase64String(value); }

  /// <summary>
  /// Only "send" and "status" are served. The outgoing operations pass the first check, but the
  /// check before the send call rejects them.
  /// </summary>
  static object Gib(BridgeInput input) {
    if (input.Operation != "send" && input.Operation != "status" && !IsOutgoing(input.Operation)) throw new ArgumentException();
    var client = new EFaturaPortTypeClient(Binding(input.Endpoint, false, true), new EndpointAddress(input.Endpoint));
    try {
    if (input.Operation == "status") {
      var result = client.getApplicationResponse(new getAppRespRequestType { instanceIdentifier = input.Uuid });
      var document = new XmlDocument { XmlResolver = null };
      // The reply text is parsed with DTDs prohibited, no resolver and a 2,000,000-character
      // limit. A null reply becomes an empty string, which fails to load with an XmlException.
      using (var reader = XmlReader.Create(new StringReader(result.applicationResponse ?? ""), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 2000000 })) document.Load(reader);
      return ResponseStatus(document);
    }
    if (input.Operation != "send") throw new ArgumentException();
    // Sends the decoded Content bytes under the file name Number together with the caller's Hash.
    // The reply hash must match it, ignoring case, so "AB12" and "ab12" are accepted while a
    // missing or different hash counts as failure.
    var response = client.sendDocument(new documentType { fileName = input.Number, hash = input.Hash, binaryData = new ObroTia.GibCanliEfaturaServisi.base64Binary { Value = Convert.FromBase64String(input.Content) } });
    if (response == null || string.IsNullOrWhiteSpace(response.hash) || !string.Equals(response.hash, input.Hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException();
    return new { success = true, hash = response.hash };
    } finally { client.Abort(); }
  }

  static object Smart(BridgeInput input) {
    // A response goes to the invoice service at InvoiceEndpoint; every other operation uses the
    // query service at Endpoint.
    if (input.Operation == "respond") {
      var invoiceClient = new InvoiceWSClient(Binding(input.InvoiceEndpoint, false, true), new EndpointAddress(input.InvoiceEndpoint));
      try {
        using (var scope = new OperationContextScope(invoiceClient.InnerChannel)) {
          OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = Headers(input);
          var response = invoiceClient.sendAppResponse(input.Uuid, input.Response, input.Explanation ?? "");
          // The reply code must be present and contain the substring "000"; anything else counts
          // as failure.
          if (response == null || response.code == null || !response.code.Contains("000")) throw new InvalidOperationException();
          return new { success = true };
        }
      } finally { invoiceClient.Abort(); }
    }
    var client = new QueryDocumentWSClient(Binding(input.Endpoint, false, true), new EndpointAddress(input.Endpoint));
    try {
      using (var scope = new OperationContextScope(client.InnerChannel)) {
        OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = Headers(input);
        if (input.Operation == "status") {
          // A status query must find exactly one document. Its four response fields are returned
          // as strings.
          var result = client.QueryInboxDocument("Document_UUID", input.Uuid, "NONE");
          if (result.documents == null || result.documents.Length != 1) throw new InvalidOperationException();
          return Header(result.documents[0], "response_code", "response_validation_state", "response_status_description", "document_uuid");
        }
        if (input.Operation == "download") {
          // Format defaults to "XML" when not given. The first document's content is returned as
          // base64.
          var document = client.QueryInboxDocument("Document_UUID", input.Uuid, input.Format ?? "XML");
          return new { content = Bytes(document.documents[0].document_content) };
        }
        // The date is parsed with the invariant culture and reduced to "yyyy-MM-dd". It is passed
        // as both start and end, so the query covers that single document date. The other
        // arguments are passed as the literal strings shown.
        var date = DateTime.Parse(input.Date, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd");
        var list = client.QueryInboxDocumentsWithDocumentDate(date, date, "1", "ALL", "NONE", "ALL", "0");
        ValidateSmartInboxList(list, input);
        // Names such as "taxExlusiveAmount" must match the service's member names exactly, because
        // Get matches case-sensitively and returns an empty value for anything else.
        return new { items = (list.documents ?? new ObroTia.QueryDocumentWS.ResponseDocument[0]).Select(item => Header(item, "document_uuid", "document_id", "document_issue_date", "document_type_code", "document_profile", "currency_code", "invoice_total", "taxExlusiveAmount", "taxInclusiveAmount", "source_id", "source_title", "source_urn", "destination_title", "envelope_uuid", "system_creation_time")).ToArray() };
      }
    } finally { client.Abort(); }
  }

  /// <summary>
  /// Fails when the reply is null, when its state text, after trimming, is not exactly the success
  /// text (reported through ProviderRejection with no code), or when documentsCount is negative or
  /// differs from the array length. A null array counts as zero, so a count of 0 with no array
  /// passes.
  /// </summary>
  static void ValidateSmartInboxList(ObroTia.QueryDocumentWS.DocumentQueryResponse list, BridgeInput input) {
    if (list == null) throw new ElectronicResponseException(
      "Smart gelen e-fatura sorgusu boş yanıt döndürdü.");
    var state = list.stateExplanation ?? "";
    if (!string.Equals(state.Trim(), "Sorgulama başarılı.", StringComparison.Ordinal))
      throw ProviderRejection(null, list.stateExplanation, null, input);
    var documents = list.documents ?? new ObroTia.QueryDocumentWS.ResponseDocument[0];
    if (list.documentsCount < 0 || list.documentsCount != documents.Length)
      throw new ElectronicResponseException(
        "Smart gelen e-fatura sorgusunda belge sayısı ile belge listesi uyuşmuyor.");
  }

  /// <summary>
  /// Logs in first and copies the returned session id into the shared header object, which every
  /// later call on this client reuses. The header starts with SESSION_ID "0" for the login itself
  /// and gets a new transaction id on each call to this method.
  /// </summary>
  static object Edm(BridgeInput input) {
    var client = new EFaturaEDMPortClient(Binding(input.Endpoint, false, false), new EndpointAddress(input.Endpoint));
    try {
      var header = new REQUEST_HEADERType { SESSION_ID = "0", CLIENT_TXN_ID = Guid.NewGuid().ToString(), APPLICATION_NAME = "Allevik ERP · Web App", CHANNEL_NAME = "CANLI", COMPRESSED = "N", HOSTNAME = "Web App", REASON = "Gelen e-fatura", ACTION_DATE = DateTime.Now, ACTION_DATESpecified = true };
      var login = client.Login(new LoginRequest { REQUEST_HEADER = header, USER_NAME = input.Username, PASSWORD = input.Password });
      if (login == null || string.IsNullOrEmpty(login.SESSION_ID)) throw new InvalidOperationException();
      header.SESSION_ID = login.SESSION_ID;
      // Outgoing operations continue in EdmOutgoing with the same client and the logged-in header.
      if (IsOutgoing(input.Operation)) return EdmOutgoing(input, client, header);
      if (input.Operation == "status") {
        var status = client.GetInvoiceStatus(new GetInvoiceStatusRequest { REQUEST_HEADER = header, INVOICE = new INVOICE { UUID = input.Uuid, ID = input.Number } });
        return Header(status.INVOICE_STATUS, "STATUS", "STATUS_DESCRIPTION", "GIB_STATUS_CODE", "GIB_STATUS_DESCRIPTION", "RESPONSE_CODE", "RESPONSE_DESCRIPTION");
      }
      if (input.Operation == "respond") {
        // STATUS is "KABUL" or "RED", as Validate already guaranteed. Invoice, description and
        // return-invoice flag are parallel one-element arrays, and a RETURN_CODE other than 0
        // counts as failure.
        var response = client.SendInvoiceResponseWithServerSign(new SendInvoiceResponseWithServerSignRequest { REQUEST_HEADER = header, STATUS = input.Response == "KABUL" ? "KABUL" : "RED", INVOICE = new[] { new INVOICE { UUID = input.Uuid, ID = input.Number } }, DESCRIPTION = new[] { input.Explanation ?? "" }, CREATERETURNINVOICE = new[] { false } });
        if (response == null || response.REQUEST_RETURN == null || response.REQUEST_RETURN.RETURN_CODE != 0) throw new InvalidOperationException();
        return new { success = true };
      }
      var selected = DateTime.Parse(input.Date, CultureInfo.InvariantCulture);
      // The creation-date range spans the whole selected day, from midnight to one tick before the
      // next midnight. A download narrows the search to UUID and ID with limit 1; a list searches
      // incoming documents with limit 1,000.
      var search = new GetInvoiceRequestINVOICE_SEARCH_KEY { DIRECTION = "IN", CR_START_DATE = selected.Date, CR_START_DATESpecified = true, CR_END_DATE = selected.Date.AddDays(1).AddTicks(-1), CR_END_DATESpecified = true, LIMIT = input.Operation == "download" ? 1 : 1000, LIMITSpecified = true, UUID = input.Operation == "download" ? input.Uuid : null, ID = input.Operation == "download" ? input.Number : null };
      // A list asks for headers only ("Y"), a download asks for full content. Format "PDF" selects
      // PDF; anything else selects zipped UBL XML. A null reply becomes an empty array.
      var invoices = client.GetInvoice(new GetInvoiceRequest { REQUEST_HEADER = header, INVOICE_SEARCH_KEY = search, HEADER_ONLY = input.Operation == "download" ? "N" : "Y", INVOICE_CONTENT_TYPE = input.Format == "PDF" ? INVOICE_CONTENT_TYPE.PDF : INVOICE_CONTENT_TYPE.ZIPPED_UBL_TR_XML }) ?? new INVOICE[0];
      if (input.Operation == "download") return new { content = Bytes(invoices[0].CONTENT.Value) };
      // A list that reaches the 1,000 limit is rejected, so a list is returned only when it is
      // shorter than the limit and therefore complete.
      if (invoices.Length >= 1000) throw new InvalidOperationException();
      return new { items = invoices.Select(item => new { uuid = item.UUID, id = item.ID, data = Header(item.HEADER, "FROM", "SENDER", "SUPPLIER", "PROFILEID", "ISSUE_DATE", "INVOICE_TYPE", "CURRENCY", "PAYABLE_AMOUNT", "CUSTOMER", "EARCHIVE", "CDATE", "ENVELOPE_IDENTIFIER") }).ToArray() };
    } finally { client.Abort(); }
  }

  /// <summary>
  /// Uses SOAP 1.1 with a message-level user name. The credentials are set before the first call,
  /// because a WCF client's credentials cannot be changed once its channel is open.
  /// </summary>
  static object Uyumsoft(BridgeInput input) {
    var client = new IntegrationClient(Binding(input.Endpoint, true, false), new EndpointAddress(input.Endpoint));
    client.ClientCredentials.UserName.UserName = input.Username;
    client.ClientCredentials.UserName.Password = input.Password;
    try {
      if (IsOutgoing(input.Operation)) return UyumsoftOutgoing(input, client);
      if (input.Operation == "status") {
        // The invoice status query must succeed. The document-response query is optional: when it
        // fails, documentStatuses is an empty array instead of an error.
        var invoice = client.GetInboxInvoiceStatusWithLogs(new[] { input.Uuid });
        if (!invoice.IsSucceded) throw new InvalidOperationException();
        var response = client.QueryDocumentResponseStatus(new[] { input.Uuid });
        return new { invoiceStatuses = invoice.Value.Select(item => Header(item, "Status", "StatusCode", "Message", "InvoiceId")).ToArray(), documentStatuses = response.IsSucceded ? response.Value.Select(item => Header(item, "Status", "StatusCode", "Message", "InvoiceId")).ToArray() : new Dictionary<string, object>[0] };
      }
      if (input.Operation == "respond") {
        // "KABUL" maps to Accepted and any other value, which Validate limits to "RED", maps to
        // Rejected. The reply must report success and a true value.
        var response = client.SendDocumentResponse(new[] { new DocumentResponseInfo { InvoiceId = input.Uuid, ResponseStatus = input.Response == "KABUL" ? DocumentResponseStatus.Accepted : DocumentResponseStatus.Rejected, Reason = input.Explanation ?? "" } });
        if (!response.IsSucceded || !response.Value) throw new InvalidOperationException();
        return new { success = true };
      }
      if (input.Operation == "download") {
        if (input.Format == "PDF") {
          var pdf = client.GetInboxInvoicePdf(input.Uuid);
          if (!pdf.IsSucceded) throw new InvalidOperationException();
          return new { content = Bytes(pdf.Value.Data) };
        }
        var data = client.GetInboxInvoiceData(input.Uuid);
        if (!data.IsSucceded || data.Value == null) throw new InvalidOperationException();
        return new { content = Bytes(data.Value.Data) };
      }
      var selected = DateTime.Parse(input.Date, CultureInfo.InvariantCulture);
      // Lists the creation-date window of the selected day in pages of 100 rows.
      var query = new InboxInvoiceListQueryModel { PageSize = 100, PageIndex = 0, CreateStartDate = selected.Date, CreateEndDate = selected.Date.AddDays(1).AddTicks(-1) };
      var rows = new List<Dictionary<string, object>>();
      // Pages are read from index 0 until pass + 1 reaches TotalPages. For example, with
      // TotalPages 3 it reads pages 0, 1 and 2 and returns after page 2. With TotalPages 0 it
      // returns after the first page. If 10,000 pages are read without finishing, the method
      // throws.
      for (var pass = 0; pass < 10000; pass++) {
        query.PageIndex = pass;
        var result = client.GetInboxInvoiceList(query);
        if (!result.IsSucceded) throw new InvalidOperationException();
        foreach (var item in result.Value.Items ?? new InboxInvoiceListItem[0]) rows.Add(Header(item, "DocumentId", "InvoiceId", "ExecutionDate", "TargetTcknVkn", "TargetTitle", "TypeCode", "DocumentCurrencyCode", "PayableAmount", "TaxExclusiveAmount", "TaxTotal", "ExchangeRate", "Message", "CreateDateUtc"));
        if (pass + 1 >= result.Value.TotalPages) return new { items = rows };
      }
      throw new InvalidOperationException();
    } finally { client.Abort(); }
  }

  /// <summary>
  /// Prefers a Response under LineResponse, then one under DocumentResponse, then the first
  /// Response anywhere. local-name() ignores namespaces. It returns the ResponseCode and
  /// Description child texts, with an empty string for each one that is missing.
  /// </summary>
  static object ResponseStatus(XmlDocument xml) {
    var response = xml.SelectSingleNode("//*[local-name()='LineResponse']/*[local-name()='Response']") ?? xml.SelectSingleNode("//*[local-name()='DocumentResponse']/*[local-name()='Response']") ?? xml.SelectSingleNode("//*[local-name()='Response']");
    var code = response == null ? null : response.SelectSingleNode("*[local-name()='ResponseCode']");
    var text = response == null ? null : response.SelectSingleNode("*[local-name()='Description']");
    return new { code = code == null ? "" : code.InnerText, text = text == null ? "" : text.InnerText };
  }

  /// <summary>
  /// Used when a status query returns no document or more than one. The message says the local send
  /// state was left unchanged and that the result does not prove the document was not sent.
  /// </summary>
  static Exception UnconfirmedStatus() {
    return new ElectronicResponseException("Entegratör durum sorgusu belge için tek bir sonuç döndürmedi. Bu yanıt belgenin gönderilmediğini kanıtlamaz; entegratör portalında ETTN ile kontrol edin. Yerel gönderim durumu değiştirilmedi.");
  }

  static bool IsOutgoing(string operation) { return operation == "dispatchUsers" || operation == "taxpayerLabels" || operation == "sendInvoice" || operation == "validateInvoice" || operation == "users" || operation == "outgoingStatus"; }

  /// <summary>
  /// "dispatchUsers" is allowed only for "smart", and "taxpayerLabels" only for "edm" or
  /// "uyumsoft". "edm" and "uyumsoft" go through their main handlers, which log in or set
  /// credentials before delegating. Any other provider is rejected.
  /// </summary>
  static object Outgoing(BridgeInput input) {
    if (input.Operation == "dispatchUsers" && input.Provider != "smart") throw new ArgumentException();
    if (input.Operation == "taxpayerLabels" && input.Provider != "edm" && input.Provider != "uyumsoft") throw new ArgumentException();
    if (input.Provider == "edm") return Edm(input);
    if (input.Provider == "uyumsoft") return Uyumsoft(input);
    if (input.Provider != "smart") throw new ArgumentException();
    return SmartOutgoing(input);
  }

  /// <summary>
  /// Handles four cases in order: dispatch user lookup; e-invoice user and status queries on the
  /// query service; every archive operation on the archive invoice service; and e-invoice check or
  /// send on the invoice service. The last two use InvoiceEndpoint, the others use Endpoint.
  /// </summary>
  static object SmartOutgoing(BridgeInput input) {
    if (input.Operation == "dispatchUsers") {
      var dispatch = new QueryDespatchWSClient(Binding(input.Endpoint, false, true), new EndpointAddress(input.Endpoint));
      try {
        using (var scope = new OperationContextScope(dispatch.InnerChannel)) {
          OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = Headers(input);
          var span = DateTime.Now;
          // Looks up users over a window from ten years before today to today, in local time.
          var result = dispatch.QueryUsers(span.AddYears(-10).ToString("yyyy-MM-dd"), span.ToString("yyyy-MM-dd"), input.ReceiverTaxId);
          if (result == null) throw new InvalidOperationException();
          // success is true only when at least one user came back. queried says whether the
          // service returned a user array at all, which tells an empty result apart from a missing
          // one.
          return new { success = result.users != null && result.users.Length > 0, queried = result.users != null, rows = (result.users ?? new ObroTia.DespatchQueryWS.ResponseUser[0]).Select(u => Header(u, "etiket", "vkn_tckn", "tip")).ToArray() };
        }
      } finally { dispatch.Abort(); }
    }
    // && binds tighter than ||, so this reads as (users and not archive) or (outgoingStatus and
    // not archive).
    if (input.Operation == "users" && !input.Archive || input.Operation == "outgoingStatus" && !input.Archive) {
      var query = new QueryDocumentWSClient(Binding(input.Endpoint, false, true), new EndpointAddress(input.Endpoint));
      try {
        using (var scope = new OperationContextScope(query.InnerChannel)) {
          OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = Headers(input);
          if (input.Operation == "users") {
            var result = query.QueryUsers("2000-01-01", DateTime.Now.ToString("yyyy-MM-dd"), input.ReceiverTaxId);
            // Fails on a null reply, or on a non-zero queryState with no user array. A non-zero
            // state that still carries users is accepted.
            if (result == null || (result.queryState != 0 && result.users == null)) throw new InvalidOperationException();
            return new { success = result.users != null && result.users.Length > 0, queried = result.users != null, rows = (result.users ?? new ObroTia.QueryDocumentWS.ResponseUser[0]).Select(u => Header(u, "etiket", "vkn_tckn", "tip")).ToArray() };
          }
          var status = query.QueryOutboxDocument("Document_UUID", input.Uuid, "NONE");
          if (status == null) throw new InvalidOperationException();
          if (status.documents == null || status.documents.Length != 1) throw UnconfirmedStatus();
          return Header(status.documents[0], "document_uuid", "document_id", "response_code", "response_status_description", "envelope_uuid", "document_profile");
        }
      } finally { query.Abort(); }
    }
    if (input.Archive) {
      var archive = new EArchiveInvoiceWSClient(Binding(input.InvoiceEndpoint, false, true), new EndpointAddress(input.InvoiceEndpoint));
      try {
        using (var scope = new OperationContextScope(archive.InnerChannel)) {
          OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = Headers(input);
          if (input.Operation == "users") {
            var user = archive.isEFaturaUser(input.ReceiverTaxId);
            // A negative count, or a positive count with no user array, is treated as an
            // inconsistent reply. Only the count decides success.
            if (user == null || user.userCount < 0 || (user.userCount > 0 && user.users == null)) throw new InvalidOperationException();
            return new { success = user.userCount > 0 };
          }
          if (input.Operation == "outgoingStatus") {
            var status = archive.QueryInvoice("Document_UUID", input.Uuid, "NONE");
            if (status == null) throw new InvalidOperationException();
            if (status.documents == null || status.documents.Length != 1) throw UnconfirmedStatus();
            return Header(status.documents[0], "document_uuid", "document_id", "response_code", "response_status_description");
          }
          // The base64 Content is decoded as UTF-8 text, and the service receives the XML as a
          // string.
          var xml = Encoding.UTF8.GetString(Convert.FromBase64String(input.Content));
          if (input.Operation == "validateInvoice") {
            // Only runs the service's XML check: "000" means accepted, and any other code becomes
            // a ProviderRejection that carries the explanation and cause.
            var check = archive.controlInvoiceXML(xml);
            if (check == null) throw new InvalidOperationException();
            if (check.code != "000") throw ProviderRejection(check.code, check.explanation, check.cause, input);
            return new { success = true };
          }
          // Sends exactly one document with an empty localId. The reply must hold exactly one
          // non-null entry whose code is "000".
          var response = archive.sendInvoice(new[] { new ObroTia.EArchiveInvoiceWS.InputDocument { xmlContent = xml, documentUUID = input.Uuid, documentId = input.Number, documentDate = input.Date, localId = "", destinationUrn = input.Receiver, sourceUrn = input.Sender } });
          if (response == null || response.Length != 1 || response[0] == null) throw new InvalidOperationException();
          if (response[0].code != "000") throw ProviderRejection(response[0].code, response[0].explanation, response[0].cause, input);
          return new { success = true, uuid = input.Uuid, no = input.Number };
        }
      } finally { archive.Abort(); }
    }
    var invoice = new InvoiceWSClient(Binding(input.InvoiceEndpoint, false, true), new EndpointAddress(input.InvoiceEndpoint));
    try {
      using (var scope = new OperationContextScope(invoice.InnerChannel)) {
        OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = Headers(input);
        // The same decoding and check-then-send sequence as the archive branch, but on the
        // e-invoice service.
        var xml = Encoding.UTF8.GetString(Convert.FromBase64String(input.Content));
        if (input.Operation == "validateInvoice") {
          var check = invoice.controlInvoiceXML(xml);
          if (check == null) throw new InvalidOperationException();
          if (check.code != "000") throw ProviderRejection(check.code, check.explanation, check.cause, input);
          return new { success = true };
        }
        var response = invoice.sendInvoice(new[] { new ObroTia.InvoiceWS.InputDocument { xmlContent = xml, documentUUID = input.Uuid, documentId = input.Number, documentDate = input.Date, localId = "", destinationUrn = input.Receiver, sourceUrn = input.Sender } });
        if (response == null || response.Length != 1 || response[0] == null) throw new InvalidOperationException();
        if (response[0].code != "000") throw ProviderRejection(response[0].code, response[0].explanation, response[0].cause, input);
        return new { success = true, uuid = input.Uuid, no = input.Number };
      }
    } finally { invoice.Abort(); }
  }

  /// <summary>
  /// Maps each user to five string columns. It is used for the "taxpayerLabels" result and by the
  /// self-test, which checks that ALIAS_CREATION_TIME survives the mapping.
  /// </summary>
  static Dictionary<string, object>[] EdmTaxpayerRows(GIBUSER[] users) {
    return users.Select(u => Header(u, "ALIAS", "IDENTIFIER", "UNIT", "TITLE", "ALIAS_CREATION_TIME")).ToArray();
  }

  static object EdmOutgoing(BridgeInput input, EFaturaEDMPortClient client, REQUEST_HEADERType header) {
    if (input.Operation == "taxpayerLabels") {
      // A null reply becomes an empty array, so an unknown tax id yields an empty row list rather
      // than an error.
      var users = client.CheckUser(new CheckUserRequest { REQUEST_HEADER = header, USER = new GIBUSER { IDENTIFIER = input.ReceiverTaxId } }) ?? new GIBUSER[0];
      return new { rows = EdmTaxpayerRows(users) };
    }
    if (input.Operation == "users") {
      var users = client.CheckUser(new CheckUserRequest { REQUEST_HEADER = header, USER = new GIBUSER { IDENTIFIER = input.ReceiverTaxId } }) ?? new GIBUSER[0];
      // success is true when any user came back. Each row shows ALIAS, IDENTIFIER and TYPE.
      return new { success = users.Length > 0, rows = users.Select(u => Header(u, "ALIAS", "IDENTIFIER", "TYPE")).ToArray() };
    }
    if (input.Operation == "outgoingStatus") {
      var status = client.GetInvoiceStatus(new GetInvoiceStatusRequest { REQUEST_HEADER = header, INVOICE = new INVOICE { UUID = input.Uuid, ID = input.Number } });
      // Returns fewer status fields than the incoming status query in Edm.
      return Header(status.INVOICE_STATUS, "STATUS", "STATUS_DESCRIPTION", "GIB_STATUS_CODE", "GIB_STATUS_DESCRIPTION");
    }
    // Validation for this provider stays local: the content must decode from base64, load as XML
    // and have an Invoice root element. No service call is made.
    if (input.Operation == "validateInvoice") { SecureInvoice(input.Content); return new { success = true }; }
    // Sender and receiver tax ids and aliases appear both in the envelope and in the invoice
    // header. The invoice content is the raw decoded Content bytes.
    var response = client.SendInvoice(new SendInvoiceRequest { REQUEST_HEADER = header, SENDER = new SendInvoiceRequestSENDER { vkn = input.SenderTaxId, alias = input.Sender }, RECEIVER = new SendInvoiceRequestRECEIVER { vkn = input.ReceiverTaxId, alias = input.Receiver }, INVOICE = new[] { new INVOICE { UUID = input.Uuid, ID = input.Number, HEADER = new INVOICEHEADER { SENDER = input.SenderTaxId, FROM = input.Sender, RECEIVER = input.ReceiverTaxId, TO = input.Receiver }, CONTENT = new ObroTia.InvoiceWsEdm.base64Binary { Value = Convert.FromBase64String(input.Content) } } } });
    if (response == null || response.REQUEST_RETURN == null || response.REQUEST_RETURN.RETURN_CODE != 0) throw new InvalidOperationException();
    return new { success = true, uuid = input.Uuid, no = input.Number };
  }

  static object UyumsoftOutgoing(BridgeInput input, IntegrationClient client) {
    if (input.Operation == "taxpayerLabels") {
      var aliases = client.GetUserAliasses(input.ReceiverTaxId);
      if (aliases == null || !aliases.IsSucceded || aliases.Value == null) throw new InvalidOperationException();
      return new { receiverAliases = aliases.Value.ReceiverboxAliases, senderAliases = aliases.Value.SenderboxAliases, despatchReceiverAliases = aliases.Value.DespatchReceiverboxAliases, despatchSenderAliases = aliases.Value.DespatchSenderboxAliases };
    }
    if (input.Operation == "users") {
      // For an archive invoice an empty alias is passed, so only the tax id is checked; otherwise
      // the receiver alias is included. success and queried both mirror the returned value.
      var user = client.IsEInvoiceUser(input.ReceiverTaxId, input.Archive ? "" : input.Receiver);
      if (user == null || !user.IsSucceded) throw new InvalidOperationException();
      return new { success = user.Value, queried = user.Value };
    }
    if (input.Operation == "outgoingStatus") {
      var status = client.GetOutboxInvoiceStatusWithLogs(new[] { input.Uuid });
      if (status == null || !status.IsSucceded) throw new InvalidOperationException();
      return new { items = status.Value.Select(v => Header(v, "Status", "StatusCode", "Message", "InvoiceId")).ToArray() };
    }
    // Parses the content and then deserializes the root into InvoiceType using the UBL Invoice-2
    // namespace. A content that loads as XML but does not match the type fails here with
    // InvalidOperationException. Validation means both steps succeeded.
    var document = SecureInvoice(input.Content);
    var serializer = new XmlSerializer(typeof(InvoiceType), new XmlRootAttribute("Invoice") { Namespace = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2" });
    InvoiceType invoice;
    using (var reader = new XmlNodeReader(document.DocumentElement)) invoice = (InvoiceType)serializer.Deserialize(reader);
    if (input.Operation == "validateInvoice") return new { success = true };
    EArchiveInvoiceInformation archive = null;
    if (input.Archive) {
      // DeliveryType "ELEKTRONIK" maps to electronic delivery; any other value, including null,
      // maps to physical delivery.
      archive = new EArchiveInvoiceInformation { DeliveryType = input.DeliveryType == "ELEKTRONIK" ? InvoiceDeliveryType.ELECTRONIC : InvoiceDeliveryType.PHYSICAL };
      // InternetInfo, when present, is JSON read with the shared serializer into the service's
      // internet-sales type.
      if (!string.IsNullOrEmpty(input.InternetInfo)) archive.InternetSalesInfo = Json.Deserialize<InternetSalesInformation>(input.InternetInfo);
    }
    // Sends one invoice with the Automated scenario, the receiver alias as target and, for archive
    // invoices only, the archive information.
    var response = client.SendInvoice(new[] { new InvoiceInfo { Invoice = invoice, TargetCustomer = new CustomerInfo { Alias = input.Receiver }, Scenario = InvoiceScenarioChoosen.Automated, LocalDocumentId = "", EArchiveInvoiceInfo = archive } });
    if (response == null || !response.IsSucceded || response.Value == null || response.Value.Length != 1) throw new InvalidOperationException();
    var identity = response.Value[0];
    // The reply must contain exactly one entry. If that entry has a non-empty Id, the Id must
    // equal the requested Uuid; a missing Id member reads as an empty string and is accepted.
    if (Str(Get(identity, "Id")) != "" && Str(Get(identity, "Id")) != input.Uuid) throw new InvalidOperationException();
    return new { success = true, uuid = input.Uuid, no = input.Number };
  }

  /// <summary>
  /// Decodes base64 content and loads it with DTDs prohibited, no resolver and a
  /// 20,000,000-character limit. It then requires a root element whose local name is Invoice; its
  /// namespace is not checked here. Bad base64 throws FormatException, bad XML throws XmlException,
  /// and a wrong root throws ArgumentException.
  /// </summary>
  static XmlDocument SecureInvoice(string content) {
    var document = new XmlDocument { XmlResolver = null };
    using (var bytes = new MemoryStream(Convert.FromBase64String(content)))
    using (var reader = XmlReader.Create(bytes, new XmlReaderSettings { XmlResolver = null, DtdProcessing = DtdProcessing.Prohibit, MaxCharactersInDocument = 20000000 })) document.Load(reader);
    if (document.DocumentElement == null || document.DocumentElement.LocalName != "Invoice") throw new ArgumentException();
    return document;
  }

  static bool IsSentArchive(string operation) { return operation == "sentQuery" || operation == "sentDownload" || operation == "cancelArchive"; }

  /// <summary>
  /// These column names are shared by the sent-document and receipt queries and must match the
  /// service member names exactly, including "taxExlusiveAmount".
  /// </summary>
  static readonly string[] SentHeaderFields = new[] { "document_uuid", "document_id", "state_code", "state_explanation", "destination_title", "envelope_uuid", "taxExlusiveAmount", "taxInclusiveAmount", "invoice_total", "document_profile", "response_validation_state", "response_code", "response_document_uuid", "cancelled" };

  /// <summary>
  /// For "smart", archive documents use the archive service at InvoiceEndpoint and others use the
  /// outbox query at Endpoint, and every path returns inside that block. Cancellation exists only
  /// there. "uyumsoft" and "edm" support query and download, "gib" supports only "sentQuery", and
  /// any other combination is rejected.
  /// </summary>
  static object SentArchive(BridgeInput input) {
    if (input.Provider == "smart") {
      if (input.Archive) {
        var client = new EArchiveInvoiceWSClient(Binding(input.InvoiceEndpoint, false, true), new EndpointAddress(input.InvoiceEndpoint));
        try {
          using (var scope = new OperationContextScope(client.InnerChannel)) {
            OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = Headers(input);
            if (input.Operation == "cancelArchive") {
              // Cancellation passes Uuid, Explanation and Date. A code of "000" or "0" counts as
              // success.
              var cancel = client.cancelInvoice(input.Uuid, input.Explanation, input.Date);
              if (cancel == null || (cancel.code != "000" && cancel.code != "0")) throw new InvalidOperationException();
              return new { success = true };
            }
            // The format argument is used only for downloads; a query asks for "NONE". The reply
            // must hold exactly one document with the requested UUID.
            var response = client.QueryInvoice("Document_UUID", input.Uuid, input.Operation == "sentDownload" ? input.Format : "NONE");
            if (response == null || response.documents == null || response.documents.Length != 1 || response.documents[0].document_uuid != input.Uuid) throw new InvalidOperationException();
            return input.Operation == "sentDownload" ? (object)new { content = Bytes(response.documents[0].document_content) } : Header(response.documents[0], SentHeaderFields);
          }
        } finally { client.Abort(); }
      }
      var outgoing = new QueryDocumentWSClient(Binding(input.Endpoint, false, true), new EndpointAddress(input.Endpoint));
      try {
        using (var scope = new OperationContextScope(outgoing.InnerChannel)) {
          OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = Headers(input);
          var response = outgoing.QueryOutboxDocument("Document_UUID", input.Uuid, input.Operation == "sentDownload" ? input.Format : "NONE");
          if (response == null || response.documents == null || response.documents.Length != 1 || response.documents[0].document_uuid != input.Uuid) throw new InvalidOperationException();
          return input.Operation == "sentDownload" ? (object)new { content = Bytes(response.documents[0].document_content) } : Header(response.documents[0], SentHeaderFields);
        }
      } finally { outgoing.Abort(); }
    }
    if (input.Operation == "cancelArchive") throw new ArgumentException();
    if (input.Provider == "uyumsoft") {
      var client = new IntegrationClient(Binding(input.Endpoint, true, false), new EndpointAddress(input.Endpoint));
      client.ClientCredentials.UserName.UserName = input.Username;
      client.ClientCredentials.UserName.Password = input.Password;
      try {
        if (input.Operation == "sentDownload") {
          // Format "PDF" picks the PDF call; any other value fetches the document data. Each needs
          // a successful reply with a value.
          var file = input.Format == "PDF" ? client.GetOutboxInvoicePdf(input.Uuid) : client.GetOutboxInvoiceData(input.Uuid);
          if (file == null || !file.IsSucceded || file.Value == null) throw new InvalidOperationException();
          return new { content = Bytes(file.Value.Data) };
        }
        var statuses = client.GetOutboxInvoiceStatusWithLogs(new[] { input.Uuid });
        // Exactly one status entry is required. EnvelopeStatusCode is included here but not in the
        // incoming status.
        if (statuses == null || !statuses.IsSucceded || statuses.Value == null || statuses.Value.Length != 1) throw new InvalidOperationException();
        return Header(statuses.Value[0], "Status", "StatusCode", "Message", "InvoiceId", "EnvelopeStatusCode");
      } finally { client.Abort(); }
    }
    if (input.Provider == "edm") {
      var edm = new EFaturaEDMPortClient(Binding(input.Endpoint, false, false), new EndpointAddress(input.Endpoint));
      try {
        // Follows the same login sequence as Edm: the header starts with session "0" and then
        // carries the returned session id, with a different REASON text.
        var header = new REQUEST_HEADERType { SESSION_ID = "0", CLIENT_TXN_ID = Guid.NewGuid().ToString(), APPLICATION_NAME = "Allevik ERP · Web App", CHANNEL_NAME = "CANLI", COMPRESSED = "N", HOSTNAME = "Web App", REASON = "Giden e-belge sorgusu", ACTION_DATE = DateTime.Now, ACTION_DATESpecified = true };
        var login = edm.Login(new LoginRequest { REQUEST_HEADER = header, USER_NAME = input.Username, PASSWORD = input.Password });
        if (login == null || string.IsNullOrEmpty(login.SESSION_ID)) throw new InvalidOperationException();
        header.SESSION_ID = login.SESSION_ID;
        if (input.Operation == "sentQuery") {
          var status = edm.GetInvoiceStatus(new GetInvoiceStatusRequest { REQUEST_HEADER = header, INVOICE = new INVOICE { UUID = input.Uuid, ID = input.Number } });
          if (status == null || status.INVOICE_STATUS == null) throw new InvalidOperationException();
          return Header(status.INVOICE_STATUS, "STATUS", "STATUS_DESCRIPTION", "GIB_STATUS_CODE", "GIB_STATUS_DESCRIPTION", "RESPONSE_CODE", "RESPONSE_DESCRIPTION");
        }
        // Searches outgoing documents by UUID and ID with limit 1 and no date range. The result
        // must be exactly one document with the requested UUID.
        var documents = edm.GetInvoice(new GetInvoiceRequest { REQUEST_HEADER = header, INVOICE_SEARCH_KEY = new GetInvoiceRequestINVOICE_SEARCH_KEY { DIRECTION = "OUT", UUID = input.Uuid, ID = input.Number, LIMIT = 1, LIMITSpecified = true }, HEADER_ONLY = "N", INVOICE_CONTENT_TYPE = input.Format == "PDF" ? INVOICE_CONTENT_TYPE.PDF : INVOICE_CONTENT_TYPE.ZIPPED_UBL_TR_XML });
        if (documents == null || documents.Length != 1 || documents[0].UUID != input.Uuid) throw new InvalidOperationException();
        return new { content = Bytes(documents[0].CONTENT.Value) };
      } finally { edm.Abort(); }
    }
    if (input.Provider == "gib" && input.Operation == "sentQuery") {
      var gib = new EFaturaPortTypeClient(Binding(input.Endpoint, false, true), new EndpointAddress(input.Endpoint));
      try {
        var application = gib.getApplicationResponse(new getAppRespRequestType { instanceIdentifier = input.Uuid });
        if (application == null || string.IsNullOrWhiteSpace(application.applicationResponse)) throw new InvalidOperationException();
        // The application response is returned as the raw string, without the XML parsing that the
        // "status" operation applies.
        return new { applicationResponse = application.applicationResponse };
      } finally { gib.Abort(); }
    }
    throw new ArgumentException();
  }

  static bool IsDispatch(string operation) { return operation == "sendDispatch" || operation == "updateDispatch" || operation == "validateDispatch"; }

  /// <summary>
  /// Before any provider branch, the content must load as XML with DTDs prohibited and have a
  /// DespatchAdvice root in the exact UBL DespatchAdvice-2 namespace.
  /// </summary>
  static object Dispatch(BridgeInput input) {
    var document = new XmlDocument { XmlResolver = null };
    using (var bytes = new MemoryStream(Convert.FromBase64String(input.Content)))
    using (var reader = XmlReader.Create(bytes, new XmlReaderSettings { XmlResolver = null, DtdProcessing = DtdProcessing.Prohibit, MaxCharactersInDocument = 20000000 })) document.Load(reader);
    if (document.DocumentElement == null || document.DocumentElement.LocalName != "DespatchAdvice" || document.DocumentElement.NamespaceURI != "urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2") throw new ArgumentException();
    if (input.Provider == "uyumsoft") {
      var dispatch = new DespatchIntegrationClient(Binding(input.Endpoint, true, false), new EndpointAddress(input.Endpoint));
      dispatch.ClientCredentials.UserName.UserName = input.Username;
      dispatch.ClientCredentials.UserName.Password = input.Password;
      try {
        var serializer = new XmlSerializer(typeof(DespatchAdviceType), new XmlRootAttribute("DespatchAdvice") { Namespace = "urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2" });
        DespatchAdviceType advice;
        // For this provider, validation means the document deserializes into DespatchAdviceType.
        // Updates are not supported, and a send needs only a successful reply.
        using (var reader = new XmlNodeReader(document.DocumentElement)) advice = (DespatchAdviceType)serializer.Deserialize(reader);
        if (input.Operation == "validateDispatch") return new { success = true };
        if (input.Operation == "updateDispatch") throw new ArgumentException();
        var response = dispatch.SendDespatch(new[] { new DespatchInfo { DespatchAdvice = advice } });
        if (response == null || !response.IsSucceded) throw new InvalidOperationException();
        return new { success = true, uuid = input.Uuid, no = input.Number };
      } finally { dispatch.Abort(); }
    }
    if (input.Provider != "smart") throw new ArgumentException();
    var client = new DespatchWSClient(Binding(input.InvoiceEndpoint, false, true), new EndpointAddress(input.InvoiceEndpoint));
    try {
      using (var scope = new OperationContextScope(client.InnerChannel)) {
        OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = Headers(input);
        var xml = Encoding.UTF8.GetString(Convert.FromBase64String(input.Content));
        // The service check must return "000" before validation can succeed and before any send or
        // update is attempted.
        var check = client.controlDespatchXML(xml);
        if (check == null || check.code != "000") throw new InvalidOperationException();
        if (input.Operation == "validateDispatch") return new { success = true };
        var documents = new[] { new ObroTia.DespatchWS.InputDocument { xmlContent = xml, documentUUID = input.Uuid, documentId = input.Number, documentDate = input.Date, localId = "", destinationUrn = input.Receiver, sourceUrn = input.Sender } };
        // Update and send take the same one-document array. The reply must hold exactly one entry
        // with code "000".
        var response = input.Operation == "updateDispatch" ? client.updateDespatch(documents) : client.sendDespatch(documents);
        if (response == null || response.Length != 1 || response[0].code != "000") throw new InvalidOperationException();
        return new { success = true, uuid = input.Uuid, no = input.Number };
      }
    } finally { client.Abort(); }
  }

  static bool IsTool(string operation) { return operation == "invoiceCredits" || operation == "dispatchCredits"; }

  static Binding CreditBinding(string endpoint) {
    // Entegratör bağlantı testi (kredi sorgusu) için kısa ve sabit bir üst
    // sınır tanımlanıyor, sistem vekili devre dışı bırakılıyor.
    var binding = (BasicHttpBinding)Binding(endpoint);
    // Binding called with its defaults returns a BasicHttpBinding, so this cast holds. The text
    // encoding is then switched to UTF-16.
    binding.TextEncoding = Encoding.Unicode;
    binding.UseDefaultWebProxy = false;
    // The 8-second open, send and receive limits and the 3-second close limit replace the
    // 60-second defaults from Binding.
    binding.OpenTimeout = binding.SendTimeout = binding.ReceiveTimeout = TimeSpan.FromSeconds(8);
    binding.CloseTimeout = TimeSpan.FromSeconds(3);
    return binding;
  }

  static object Tool(BridgeInput input) {
    if (input.Provider != "smart") throw new ArgumentException();
    // Adds TLS 1.2 to the process-wide ServicePointManager protocols without removing the ones
    // already enabled.
    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
    if (input.Operation == "dispatchCredits") {
      var file = new DespatchWSClient(CreditBinding(input.Endpoint), new EndpointAddress(input.Endpoint));
      try {
        using (var scope = new OperationContextScope(file.InnerChannel)) {
          OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = Headers(input);
          // Queries the remaining dispatch credit for SenderTaxId and formats the number with the
          // invariant culture.
          var result = file.getCustomerCreditCount(input.SenderTaxId);
          if (result == null) throw new InvalidOperationException();
          var remaining = result.remainCredit;
          return new { remaining = remaining.ToString(CultureInfo.InvariantCulture) };
        }
      } finally { file.Abort(); }
    }
    // Invoice credits use the archive service at Endpoint, not InvoiceEndpoint.
    var archive = new EArchiveInvoiceWSClient(CreditBinding(input.Endpoint), new EndpointAddress(input.Endpoint));
    try {
      using (var scope = new OperationContextScope(archive.InnerChannel)) {
        OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = Headers(input);
        var result = archive.getCustomerCreditCount(input.SenderTaxId);
        if (result == null) throw new InvalidOperationException();
        return new { remaining = result.remainCredit.ToString(CultureInfo.InvariantCulture) };
      }
    } finally { archive.Abort(); }
  }

  static bool IsReceipt(string op) { return new[] { "receiptQuery", "receiptDownload", "receiptSend", "receiptUpdate", "producerCancel" }.Contains(op); }

  /// <summary>
  /// Only "smart" is accepted. DeliveryType "adisyon" selects the receipt service; any other value
  /// selects the voucher service, which alone handles "producerCancel".
  /// </summary>
  static object Receipt(BridgeInput input) {
    if (input.Provider != "smart") throw new ArgumentException();
    if (input.DeliveryType == "adisyon") {
      var client = new EReceiptWSClient(Binding(input.Endpoint, false, true), new EndpointAddress(input.Endpoint));
      try {
        using (var scope = new OperationContextScope(client.InnerChannel)) {
          OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = Headers(input);
          if (input.Operation == "receiptSend" || input.Operation == "receiptUpdate") {
            var document = new[] { new ObroTia.EAdisyonWS.InputDocument { xmlContent = Encoding.UTF8.GetString(Convert.FromBase64String(input.Content)), documentUUID = input.Uuid, documentId = input.Number, documentDate = input.Date, localId = "", destinationUrn = input.Receiver } };
            var response = input.Operation == "receiptUpdate" ? client.updateReceipt(document) : client.sendReceipt(document);
            if (response == null || response.Length != 1) throw new InvalidOperationException();
            // A provider rejection is returned as success false with the provider's explanation
            // instead of being thrown, so the caller must read the success flag.
            return new { success = response[0].code == "000", message = response[0].explanation };
          }
          // Queries fetch XML unless this is a download, which uses the requested Format. The
          // reply must hold exactly one document with the requested UUID, and queries map it with
          // SentHeaderFields.
          var result = client.QueryReceipt("Document_UUID", input.Uuid, input.Operation == "receiptDownload" ? input.Format : "XML");
          if (result == null || result.documents == null || result.documents.Length != 1 || result.documents[0].document_uuid != input.Uuid) throw new InvalidOperationException();
          return input.Operation == "receiptDownload" ? (object)new { content = Bytes(result.documents[0].document_content) } : Header(result.documents[0], SentHeaderFields);
        }
      } finally { client.Abort(); }
    }
    var voucher = new EArchiveVoucherWSClient(Binding(input.Endpoint, false, true), new EndpointAddress(input.Endpoint));
    try {
      using (var scope = new OperationContextScope(voucher.InnerChannel)) {
        OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = Headers(input);
        if (input.Operation == "producerCancel") {
          var response = voucher.cancelMM(input.Uuid, input.Explanation, input.Date);
          // A null code fails. "000" and "0" are both accepted as a successful cancellation.
          if (response == null || response.code == null || (response.code != "000" && response.code != "0")) throw new InvalidOperationException();
          return new { success = true };
        }
        if (input.Operation == "receiptSend" || input.Operation == "receiptUpdate") {
          var xml = Encoding.UTF8.GetString(Convert.FromBase64String(input.Content));
          // The XML check runs before every send or update. A non-"000" code returns success false
          // with the explanation and nothing is sent.
          var check = voucher.controlXmlMm(xml);
          if (check == null) throw new InvalidOperationException();
          if (check.code != "000") return new { success = false, message = check.explanation };
          var document = new[] { new ObroTia.EArchiveVoucherWS.InputDocument { xmlContent = xml, documentUUID = input.Uuid, documentId = input.Number, documentDate = input.Date, localId = "", destinationUrn = input.Receiver } };
          var response = input.Operation == "receiptUpdate" ? voucher.updateMM(document) : voucher.sendMM(document);
          if (response == null || response.Length != 1) throw new InvalidOperationException();
          return new { success = response[0].code == "000", message = response[0].explanation };
        }
        // The document-type argument is the literal shown. XML is fetched unless this is a
        // download.
        var result = voucher.QueryVouchers("Document_UUID", input.Uuid, "MUSTAHSILMAKBUZ", input.Operation == "receiptDownload" ? input.Format : "XML");
        if (result == null || result.documents == null || result.documents.Length != 1 || result.documents[0].document_uuid != input.Uuid) throw new InvalidOperationException();
        return input.Operation == "receiptDownload" ? (object)new { content = Bytes(result.documents[0].document_content) } : Header(result.documents[0], SentHeaderFields);
      }
    } finally { voucher.Abort(); }
  }

  /// <summary>
  /// Reuses request fields for a date-range listing: Response "IssueDate" selects document-date
  /// queries, Date and Number are the range bounds, and DeliveryType "3" selects archive invoices,
  /// "2" outgoing documents and anything else incoming ones.
  /// </summary>
  static object TestList(BridgeInput input) {
    var issueDate = input.Response == "IssueDate";
    // Without IssueDate, times are appended to the bounds, so Date "D1" and Number "D2" become "D1
    // 00:00:00" and "D2 23:59:59". With IssueDate the bounds are passed exactly as given.
    var start = input.Date + (issueDate ? "" : " 00:00:00");
    var end = input.Number + (issueDate ? "" : " 23:59:59");
    if (input.DeliveryType == "3") {
      var client = new EArchiveInvoiceWSClient(Binding(input.Endpoint, false, true), new EndpointAddress(input.Endpoint));
      try {
        using (var scope = new OperationContextScope(client.InnerChannel)) {
          OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = Headers(input);
          var result = issueDate ? client.QueryInvoicesWithDocumentDate(start, end, "NONE", "0") : client.QueryInvoicesWithReceivedDate(start, end, "NONE", "0");
          // A null state text passes. Only a non-null text other than the exact success text
          // counts as failure.
          if (result == null || (result.stateExplanation != null && result.stateExplanation != "Sorgulama başarılı.")) throw new InvalidOperationException();
          // Columns are every public property of the document's runtime type except
          // document_content and PropertyChanged, so the columns follow whatever members the
          // service type has.
          return new { items = (result.documents ?? new ObroTia.EArchiveInvoiceWS.ResponseDocument[0]).Select(d => Header(d, d.GetType().GetProperties().Where(p=>p.Name!="document_content"&&p.Name!="PropertyChanged").Select(p=>p.Name).ToArray())).ToArray() };
        }
      } finally { client.Abort(); }
    }
    var outgoing = new QueryDocumentWSClient(Binding(input.Endpoint, false, true), new EndpointAddress(input.Endpoint));
    try {
      using (var scope = new OperationContextScope(outgoing.InnerChannel)) {
        OperationContext.Current.OutgoingMessageProperties[HttpRequestMessageProperty.Name] = Headers(input);
        var result = input.DeliveryType == "2" ? (issueDate ? outgoing.QueryOutboxDocumentsWithDocumentDate(start, end, "1", "ALL", "NONE", "0") : outgoing.QueryOutboxDocumentsWithReceivedDate(start, end, "1", "ALL", "NONE", "0")) : (issueDate ? outgoing.QueryInboxDocumentsWithDocumentDate(start, end, "1", "ALL", "NONE", "ALL", "0") : outgoing.QueryInboxDocumentsWithReceivedDate(start, end, "1", "ALL", "NONE", "ALL", "0"));
        // Uses the same state-text rule as the archive branch: null passes, and any other text
        // must equal the success text exactly.
        if (result == null || (result.stateExplanation != null && result.stateExplanation != "Sorgulama başarılı.")) throw new InvalidOperationException();
        return new { items = (result.documents ?? new ObroTia.QueryDocumentWS.ResponseDocument[0]).Select(d => Header(d, (from p in d.GetType().GetProperties() where p.Name!="document_content"&&p.Name!="PropertyChanged" select p.Name).ToArray())).ToArray() };
      }
    } finally { outgoing.Abort(); }
  }

}
