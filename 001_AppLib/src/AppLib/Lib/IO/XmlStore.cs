/*
 * Serializes objects of one root type to UTF-8 XML without a byte-order mark, as bytes, a string
 * or a file, and reads them back from bytes or a file. Each load first clears the problem lists.
 * If a schema file was found at construction, the input is then validated with XmlValidator, and
 * deserialization is skipped when the validator reports any message. During deserialization the
 * serializer's unknown-item events feed handlers that fill the public lists, which are checked
 * afterwards to decide on a summary. Deserialization failures are shown through Msg.Error dialogs
 * and a null result rather than thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Schema;
using System.Xml.Serialization;
using WpfLib.Dialog;

namespace AppLib.Lib.IO
{
    /// <summary>
    /// Serializer bound to one root type and default namespace; the lists below collect the
    /// problems of the last Load or ArrayToObject.
    /// </summary>
    public class XmlStore : XmlSerializer
    {
        /// <summary>
        /// Turns on the dialogs for schema failures and for deserialization exceptions.
        /// </summary>
        private bool ErrorMessages = true;
        //Výjimky jsou vypsány v okně
        private bool WarningMessages;

        private Type ObjectType;
        private string Namespace;
        /// <summary>
        /// Holds a path only if the file existed when the store was built; otherwise every later
        /// load skips validation.
        /// </summary>
        private string XsdFile;

        /// <summary>
        /// Public so callers can inspect the problems after a load; NoError checks these four lists
        /// but not ValidatorErrors.
        /// </summary>
        public List<XmlAttributeEventArgs> UknAttr = new List<XmlAttributeEventArgs>();
        public List<XmlElementEventArgs> UknElement = new List<XmlElementEventArgs>();
        public List<XmlNodeEventArgs> UknNode = new List<XmlNodeEventArgs>();
        public List<UnreferencedObjectEventArgs> UnrefObject = new List<UnreferencedObjectEventArgs>();
        public List<string> ValidatorErrors = new List<string>();

        public XmlStore(Type type, string default_namespace, string xsd_file = null) : base (type, default_namespace)
        {
            // These events fire for content the serializer cannot map, and deserialization carries
            // on and still returns an object.
            UnknownAttribute += OnAttributeEventHandler;
            UnknownElement += OnElementEventHandler;
            UnknownNode += OnNodeEventHandler;
            UnreferencedObject += OnUnreferencedObjectEventHandler;
            ObjectType = type;
            Namespace = default_namespace;
            if (xsd_file != null && File.Exists(xsd_file)) 
                XsdFile = xsd_file;
        }
        //Převod třídy na byte array
        public byte[] ObjectToArray(object obj)
        {
            
            // The UTF8Encoding(false) writer emits no byte-order mark, so ObjectToString decodes
            // the bytes without a leading U+FEFF character.
            using (var m = new MemoryStream())
                using (var sw = new StreamWriter(m, new UTF8Encoding(false)))
                {
                    Serialize (sw, obj);
                    return m.ToArray ();
                }
        }
        //Uložení třídy do souboru
        public void Store(string path, object obj )
        {
            // FileMode.Create replaces any existing file at path.
            using (FileStream fs = new FileStream(path, FileMode.Create))
            using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
                Serialize (sw, obj);
        }      
        //Převod třídy na string
        public string ObjectToString (object obj)
        {
            byte[] byteArray = ObjectToArray(obj);
            return Encoding.UTF8.GetString(byteArray);
        }

        //Chybový log deserializace
        void DeserializeError()
        {
            // The summary is built only when WarningMessages is true. Each entry is written as
            // name:line followed by a comma, and unreferenced objects are listed by type name
            // only.
            if (WarningMessages)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("{0}\n{1}:\n", WpfLib.Lib.LStr("Xml chybny format"), WpfLib.Lib.LStr("Chyby"));
                if (UknAttr.Count() > 0)
                {
                    sb.Append(WpfLib.Lib.LStr("Nezname atributy")).Append(": ");
                    foreach (XmlAttributeEventArgs a in UknAttr)
                    {
                        sb.Append(a.Attr.Name).Append(':').Append(a.LineNumber).Append(',');
                    }
                    sb.Append('\n');
                }
                if (UknElement.Count() > 0)
                {
                    sb.Append(WpfLib.Lib.LStr("Nezname elementy")).Append(": ");
                    foreach (XmlElementEventArgs a in UknElement)
                    {
                        sb.Append(a.Element.Name).Append(':').Append(a.LineNumber).Append(',');
                    }
                    sb.Append('\n');
                }
                if (UknNode.Count() > 0)
                {
                    sb.Append(WpfLib.Lib.LStr("Nezname uzly")).Append(": ");
                    foreach (XmlNodeEventArgs a in UknNode)
                    {
                        sb.Append(a.Name).Append(':').Append(a.LineNumber).Append(',');
                    }
                    sb.Append('\n');
                }
                if (UnrefObject.Count() > 0)
                {
                    sb.Append(WpfLib.Lib.LStr("Objekty bez reference")).Append(": ");
                    foreach (UnreferencedObjectEventArgs a in UnrefObject)
                    {
                        sb.Append(a.UnreferencedObject.GetType().ToString()).Append(',');
                    }
                    sb.Append('\n');
                }
                Msg.Error(sb.ToString());
            }
        }

        //Chybový log validace
        void ValidatorError(XmlValidator validator)
        {
            // Lists every validator message on its own line under the localized header.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}\n{1}:\n", WpfLib.Lib.LStr("Xml chybny format"), WpfLib.Lib.LStr("Chyba"));
            foreach (string s in validator.Errors)
            {
                sb.Append(s).Append('\n');
            }
            Msg.Error(sb.ToString());
        }

        //Převod byte arraye na objekt
        public object ArrayToObject(byte[] data)
        {
            object obj = null;
            // Clearing first keeps entries from an earlier call out of this call's lists.
            ClearErrors();

            XmlValidator valid = null;
            // A new XmlValidator is built on each call, so the XSD is reloaded every time. It runs
            // outside the try, so a document that is not well-formed XML throws XmlException to
            // the caller.
            if (XsdFile != null)
                valid = new XmlValidator(data, XsdFile, Namespace);
            // A failed validation returns null without deserializing; the messages go into
            // ValidatorErrors whether or not the dialog is shown.
            if (valid != null && !valid.Valid)
            {
                ValidatorErrors.AddRange(valid.Errors);
                if (ErrorMessages) ValidatorError(valid);
            }
            else
            {
                using (var m = new MemoryStream(data))
                using (var sr = new StreamReader(m))
                {
                    try
                    {
                        obj = Deserialize(m);
                    }
                    catch (Exception ex)
                    {
                        if (ErrorMessages)
                        {
                            StringBuilder sb = new StringBuilder();
                            // Joins the messages of the exception and all its inner exceptions,
                            // one per line; the exception is swallowed and obj stays null.
                            for (; ex != null; ex = ex.InnerException)
                            {
                                sb.Append(ex.Message).Append('\n');
                            }
                            Msg.Error(sb.ToString());
                        }
                    }
                }
                // Unknown items do not fail the load: the object is still returned, and the
                // summary runs only for a non-null result.
                if (obj != null && !NoError())
                    DeserializeError();
            }
            return obj;
        }

        //Převod načteného souboru na objekt
        public object Load(string path)
        {
            // Follows the same sequence as ArrayToObject but reads from path. The file is opened
            // outside the try, so a missing or locked file throws to the caller.
            object obj = null;
            ClearErrors();
            XmlValidator valid = null;
            if (XsdFile != null)
                valid = new XmlValidator(path, XsdFile, Namespace);
            if (valid != null && !valid.Valid)
            {
                ValidatorErrors.AddRange(valid.Errors);
                if (ErrorMessages) 
                    ValidatorError(valid);
            }
            else
            {
                using (var m = new FileStream (path, FileMode.Open, FileAccess.Read))
                using (var sr = new StreamReader(m))
                {
                    try
                    {
                        obj = Deserialize(m);
                    }
                    catch (Exception ex)
                    {
                        if (ErrorMessages)
                        {
                            StringBuilder sb = new StringBuilder();
                            for (; ex != null; ex = ex.InnerException)
                            {
                                sb.Append(ex.Message).Append('\n');
                            }
                            Msg.Error(sb.ToString());
                        }
                    }
                }
                if (obj != null && !NoError())
                    DeserializeError();
            }
            return obj;
        }

        //Zjistí, zda při deserializaci nastala nějaká chyba
        public bool NoError()
        {
            // Looks only at the four deserialization lists; schema failures show up in
            // ValidatorErrors and as a null result.
            return UknAttr.Count() == 0 && UknElement.Count() == 0 && UknNode.Count() == 0 && UnrefObject.Count() == 0;
        }

        // Forgets the problems of the previous load
        void ClearErrors()
        {
            UknAttr.Clear();
            UknElement.Clear();
            UknNode.Clear();
            UnrefObject.Clear();
            ValidatorErrors.Clear();
        }

        //Zaznamenávání chyb při deserializaci
        private void OnAttributeEventHandler(object sender, XmlAttributeEventArgs e)
        {
           UknAttr.Add(e);
        }
        private void OnElementEventHandler(object sender, XmlElementEventArgs e)
        {
           UknElement.Add(e);
        }
        private void OnNodeEventHandler(object sender, XmlNodeEventArgs e)
        {
           UknNode.Add(e);
        }
        private void OnUnreferencedObjectEventHandler(object sender, UnreferencedObjectEventArgs e)
        {
            UnrefObject.Add(e);
        }
    }

    //Validace XML souboru podle XSD schématu
    public class XmlValidator
    {
        /// <summary>
        /// The whole check runs inside the constructor, so Errors and Valid are final once it
        /// returns; Valid is true only when no message was collected.
        /// </summary>
        public List<string> Errors = new List<string>();

        //Vytvoření validátoru ze souboru
        public XmlValidator(string xml_file, string xsd_file, string xsd_namespace)
        {
            // Create validation schema
            XmlSchemaSet schemaSet = new XmlSchemaSet();
            // Loads and compiles the XSD for the given target namespace each time a validator is
            // built.
            schemaSet.Add(xsd_namespace, xsd_file);
            using (FileStream fs = new FileStream(xml_file, FileMode.Open, FileAccess.Read))
                Validate(fs, schemaSet);
        }

        //Vytvoření validátoru z byte arraye
        public XmlValidator(byte[] data, string xsd_file, string xsd_namespace)
        {
            // Create validation schema
            XmlSchemaSet schemaSet = new XmlSchemaSet();
            schemaSet.Add(xsd_namespace, xsd_file);
            using (MemoryStream ms = new MemoryStream(data))
                Validate(ms, schemaSet);
        }

        //Provede validaci
        void Validate(Stream input_stream, XmlSchemaSet schemaSet)
        {
            // Validate Xml document with XSD schema and the schemas it imports
            System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
            settings.Schemas.Add(schemaSet);
            // With a handler attached, validation problems arrive as callbacks instead of
            // exceptions, so one pass can collect several messages.
            settings.ValidationEventHandler += new ValidationEventHandler(ValidationCallBack);
            settings.ValidationType = System.Xml.ValidationType.Schema;

            System.Xml.XmlReader vr = System.Xml.XmlReader.Create(input_stream, settings);

            // Validation happens as the reader advances, so the whole document must be read even
            // though nothing is kept.
            while (vr.Read())  {}
            vr.Close();
        }
        
        //Ukládání chyb
        private void ValidationCallBack(object sender, ValidationEventArgs args)
        {
            Errors.Add(args.Message);
        }

        public bool Valid { get { return Errors.Count == 0;} }
    }
}
