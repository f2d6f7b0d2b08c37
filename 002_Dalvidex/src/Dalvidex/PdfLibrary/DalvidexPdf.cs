/*
 * Exposes PDF authoring to a scripting runtime as a set of named script functions. Two static,
 * case-insensitive tables drive it. One lists each function's name, kind and parameters. The other
 * maps a function name to a delegate that casts the target object to DalvidexPdf and calls a
 * wrapper. The base class receives both tables through FillTypeInfoList and FillDelegatesList, and
 * every instance shares them. Most wrappers check the argument array and its count, convert each
 * argument with the SafeTo helpers, and call a lowercase-named method that does the PDF work and
 * supplies the script's result.
 */
using ParserLib;
using System;
using System.Collections.Generic;
using Windows.UI.Core;
using Dalvidex.Interfaces;
using Dalvidex.Runtime.Scripting;
using Dalvidex.DalvidexUtils;

namespace Dalvidex.PdfLibrary
{
    public partial class DalvidexPdf : CDalvidexRuntimeObjectBase
    {
        /// <summary>
        /// Null when the runtime does not implement IDalvidexFileUtils. It is set only in the
        /// constructor.
        /// </summary>
        private IDalvidexFileUtils m_fileUtils = null;
        /// <summary>
        /// Null unless the runtime implements IDalvidexApp.
        /// </summary>
        private IDalvidexApp m_app = null;

        #region Static TypeInfo
        /// <summary>
        /// Describes the script-visible functions by name, kind and parameter list. Keys are
        /// compared with OrdinalIgnoreCase, so a lookup for "addtext" finds the "AddText" entry.
        /// Each entry's parameters carry a name and a RuntimeParameterType, and some are marked
        /// noParam: true. The wrappers below set their own expected counts and convert arguments
        /// with their own SafeTo calls. Changing a listed type here therefore does not change how a
        /// wrapper converts that argument, and changing a wrapper does not update this table.
        /// </summary>
        static Dictionary<string, CDalvidexVBSTypeInfoHolder> s_typeinfolist = new Dictionary<string, CDalvidexVBSTypeInfoHolder>(StringComparer.OrdinalIgnoreCase) {
            {"Create",                  new CDalvidexVBSTypeInfoHolder("Create", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("pdfpath", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"SetErrorHandling",        new CDalvidexVBSTypeInfoHolder("SetErrorHandling", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("mode", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"SetEncryption",        new CDalvidexVBSTypeInfoHolder("SetEncryption", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("userpass", RuntimeParameterType.RTTI_PARAM_STRING, noParam: true),
                new CDalvidexVBSParamInfoHolder("ownerpass", RuntimeParameterType.RTTI_PARAM_STRING, noParam: true),
                new CDalvidexVBSParamInfoHolder("encryptiontype", RuntimeParameterType.RTTI_PARAM_STRING, noParam: true))},
            {"EncryptWithCertificate",        new CDalvidexVBSTypeInfoHolder("EncryptWithCertificate", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("source", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("destination", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("certificatefile", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"SignPDFWithKey",        new CDalvidexVBSTypeInfoHolder("SignPDFWithKey", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("source", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("destination", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("keystorepath", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("keystorepassword", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("keypassword", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"Open",                    new CDalvidexVBSTypeInfoHolder("Open", RuntimeTypeInfoType.RTTI_FUNCTION)},
            {"Permissions",             new CDalvidexVBSTypeInfoHolder("Permissions", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("permission", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"AddPermission",           new CDalvidexVBSTypeInfoHolder("AddPermission", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("permission", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"AddText",                 new CDalvidexVBSTypeInfoHolder("AddText", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("stringpdf", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"AddTextSetX",             new CDalvidexVBSTypeInfoHolder("AddTextSetX", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("stringpdf", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("xpos", RuntimeParameterType.RTTI_PARAM_INT))},
            {"AddTextSetXY",            new CDalvidexVBSTypeInfoHolder("AddTextSetXY", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("stringpdf", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("xpos", RuntimeParameterType.RTTI_PARAM_INT),
                new CDalvidexVBSParamInfoHolder("ypos", RuntimeParameterType.RTTI_PARAM_INT))},
            {"AddTextLine",             new CDalvidexVBSTypeInfoHolder("AddTextLine", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("stringpdf", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"SetCompression",          new CDalvidexVBSTypeInfoHolder("SetCompression", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("compression", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"SetPDFVersion",           new CDalvidexVBSTypeInfoHolder("SetPDFVersion", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("version", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"NewLine",                 new CDalvidexVBSTypeInfoHolder("NewLine", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("numberoflines", RuntimeParameterType.RTTI_PARAM_INT))},
            {"SetTableWidth",           new CDalvidexVBSTypeInfoHolder("SetTableWidth", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("tablewidth", RuntimeParameterType.RTTI_PARAM_INT))},
            {"SetAlignment",            new CDalvidexVBSTypeInfoHolder("SetAlignment", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("alignment", RuntimeParameterType.RTTI_PARAM_INT))},
            {"NewPage",                 new CDalvidexVBSTypeInfoHolder("NewPage", RuntimeTypeInfoType.RTTI_FUNCTION)},
            {"AddTextFieldSetX",        new CDalvidexVBSTypeInfoHolder("AddTextFieldSetX", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("name", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("width", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("height", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("xpos", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"AddTextFieldSetXY",       new CDalvidexVBSTypeInfoHolder("AddTextFieldSetXY", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("name", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("width", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("height", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("xpos", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("ypos", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"AddImage",                new CDalvidexVBSTypeInfoHolder("AddImage", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("imagepath", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("xscal", RuntimeParameterType.RTTI_PARAM_FLOAT, noParam: true),
                new CDalvidexVBSParamInfoHolder("yscal", RuntimeParameterType.RTTI_PARAM_FLOAT, noParam: true))},
            {"AddImageSetX",        new CDalvidexVBSTypeInfoHolder("AddImageSetX", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("imagepath", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("xpos", RuntimeParameterType.RTTI_PARAM_FLOAT),
                new CDalvidexVBSParamInfoHolder("xscal", RuntimeParameterType.RTTI_PARAM_FLOAT, noParam: true),
                new CDalvidexVBSParamInfoHolder("yscal", RuntimeParameterType.RTTI_PARAM_FLOAT, noParam: true))},
            {"AddImageSetXY",        new CDalvidexVBSTypeInfoHolder("AddImageSetXY", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("imagepath", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("xpos", RuntimeParameterType.RTTI_PARAM_FLOAT),
                new CDalvidexVBSParamInfoHolder("ypos", RuntimeParameterType.RTTI_PARAM_FLOAT),
                new CDalvidexVBSParamInfoHolder("xscal", RuntimeParameterType.RTTI_PARAM_FLOAT, noParam: true),
                new CDalvidexVBSParamInfoHolder("yscal", RuntimeParameterType.RTTI_PARAM_FLOAT, noParam: true))},
            {"AddCheckboxSetX",         new CDalvidexVBSTypeInfoHolder("AddCheckboxSetX", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("label", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("xpos", RuntimeParameterType.RTTI_PARAM_INT),
                new CDalvidexVBSParamInfoHolder("size", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("checkboxtype", RuntimeParameterType.RTTI_PARAM_STRING, noParam: true),
                new CDalvidexVBSParamInfoHolder("checked", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("readonly", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"AddCheckboxSetXY",        new CDalvidexVBSTypeInfoHolder("AddCheckboxSetXY", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("label", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("xpos", RuntimeParameterType.RTTI_PARAM_INT),
                new CDalvidexVBSParamInfoHolder("ypos", RuntimeParameterType.RTTI_PARAM_INT),
                new CDalvidexVBSParamInfoHolder("size", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("checkboxtype", RuntimeParameterType.RTTI_PARAM_STRING, noParam: true),
                new CDalvidexVBSParamInfoHolder("checked", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("readonly", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"AddSquare",               new CDalvidexVBSTypeInfoHolder("AddSquare", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("xpos", RuntimeParameterType.RTTI_PARAM_INT),
                new CDalvidexVBSParamInfoHolder("ypos", RuntimeParameterType.RTTI_PARAM_INT),
                new CDalvidexVBSParamInfoHolder("size", RuntimeParameterType.RTTI_PARAM_INT),
                new CDalvidexVBSParamInfoHolder("linewidth", RuntimeParameterType.RTTI_PARAM_INT, noParam: true),
                new CDalvidexVBSParamInfoHolder("backgroundcolor", RuntimeParameterType.RTTI_PARAM_STRING, noParam: true),
                new CDalvidexVBSParamInfoHolder("linecolor", RuntimeParameterType.RTTI_PARAM_STRING, noParam: true))},
            {"AddRectangle",           new CDalvidexVBSTypeInfoHolder("AddRectangle", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("xpos", RuntimeParameterType.RTTI_PARAM_INT),
                new CDalvidexVBSParamInfoHolder("ypos", RuntimeParameterType.RTTI_PARAM_INT),
                new CDalvidexVBSParamInfoHolder("width", RuntimeParameterType.RTTI_PARAM_INT),
                new CDalvidexVBSParamInfoHolder("height", RuntimeParameterType.RTTI_PARAM_INT),
                new CDalvidexVBSParamInfoHolder("linewidth", RuntimeParameterType.RTTI_PARAM_INT, noParam: true),
                new CDalvidexVBSParamInfoHolder("backgroundcolor", RuntimeParameterType.RTTI_PARAM_STRING, noParam: true),
                new CDalvidexVBSParamInfoHolder("linecolor", RuntimeParameterType.RTTI_PARAM_STRING, noParam: true))},
            {"AddRectangleSetX",       new CDalvidexVBSTypeInfoHolder("AddRectangleSetX", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("xpos", RuntimeParameterType.RTTI_PARAM_INT),
                new CDalvidexVBSParamInfoHolder("width", RuntimeParameterType.RTTI_PARAM_INT),
                new CDalvidexVBSParamInfoHolder("height", RuntimeParameterType.RTTI_PARAM_INT),
                new CDalvidexVBSParamInfoHolder("linewidth", RuntimeParameterType.RTTI_PARAM_INT, noParam: true),
                new CDalvidexVBSParamInfoHolder("backgroundcolor", RuntimeParameterType.RTTI_PARAM_STRING, noParam: true),
                new CDalvidexVBSParamInfoHolder("linecolor", RuntimeParameterType.RTTI_PARAM_STRING, noParam: true))},
            {"AddTable",               new CDalvidexVBSTypeInfoHolder("AddTable", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("cols", RuntimeParameterType.RTTI_PARAM_INT))},
            {"AddTableSetXY",           new CDalvidexVBSTypeInfoHolder("AddTableSetXY", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("xpos", RuntimeParameterType.RTTI_PARAM_INT),
                new CDalvidexVBSParamInfoHolder("ypos", RuntimeParameterType.RTTI_PARAM_INT))},

            {"SetCellBorder",          new CDalvidexVBSTypeInfoHolder("SetCellBorder", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("cellborder", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"AddCellText",            new CDalvidexVBSTypeInfoHolder("AddCellText", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("celltext", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"AddCellImage",           new CDalvidexVBSTypeInfoHolder("AddCellImage", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("imagepath", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"SetFont",              new CDalvidexVBSTypeInfoHolder("SetFont", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("fontname", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"SetFontSize",          new CDalvidexVBSTypeInfoHolder("SetFontSize", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("fontsize", RuntimeParameterType.RTTI_PARAM_FLOAT))},
            {"SetFontStyle",         new CDalvidexVBSTypeInfoHolder("SetFontStyle", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("fontstyle", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"SetFontColor",         new CDalvidexVBSTypeInfoHolder("SetFontColor", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("fontcolor", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"AddTitle",               new CDalvidexVBSTypeInfoHolder("AddTitle", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("stringtitle", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"AddKeywords",            new CDalvidexVBSTypeInfoHolder("AddKeywords", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("stringkeywords", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"AddAttachment",            new CDalvidexVBSTypeInfoHolder("AddAttachment", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("path", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"AddAuthor",              new CDalvidexVBSTypeInfoHolder("AddAuthor", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("stringauthor", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"AddCreationDate",        new CDalvidexVBSTypeInfoHolder("AddCreationDate", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("stringcreationdate", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"AddSubject",             new CDalvidexVBSTypeInfoHolder("AddSubject", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("stringsubject", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"AddHeader",              new CDalvidexVBSTypeInfoHolder("AddHeader", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("stringheader", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"AddBarcode",             new CDalvidexVBSTypeInfoHolder("AddBarcode", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("stringdata", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("stringbarcodetype", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("xpos", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("ypos", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("xscal", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("yscal", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"GetCurrentPage",     new CDalvidexVBSTypeInfoHolder("GetCurrentPage", RuntimeTypeInfoType.RTTI_FUNCTION)},
            {"DecryptPDF",        new CDalvidexVBSTypeInfoHolder("DecryptPDF", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("srcpath", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("dstpath", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("ownerpass", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"EncryptPDF",        new CDalvidexVBSTypeInfoHolder("EncryptPDF", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("srcpath", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("dstpath", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("userpass", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("ownerpass", RuntimeParameterType.RTTI_PARAM_STRING),
                new CDalvidexVBSParamInfoHolder("encryptiontype", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"Close",              new CDalvidexVBSTypeInfoHolder("Close", RuntimeTypeInfoType.RTTI_FUNCTION)},
            {"LaunchPDF",            new CDalvidexVBSTypeInfoHolder("LaunchPDF", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("path", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"Delete",              new CDalvidexVBSTypeInfoHolder("Delete", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("path", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"BeginHeader",              new CDalvidexVBSTypeInfoHolder("BeginHeader", RuntimeTypeInfoType.RTTI_FUNCTION)},
            {"EndHeader",              new CDalvidexVBSTypeInfoHolder("EndHeader", RuntimeTypeInfoType.RTTI_FUNCTION)},
            {"BeginFooter",              new CDalvidexVBSTypeInfoHolder("BeginFooter", RuntimeTypeInfoType.RTTI_FUNCTION)},
            {"EndFooter",              new CDalvidexVBSTypeInfoHolder("EndFooter", RuntimeTypeInfoType.RTTI_FUNCTION)},
            {"FlattenPDF",            new CDalvidexVBSTypeInfoHolder("FlattenPDF", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("path", RuntimeParameterType.RTTI_PARAM_STRING))},
            {"SetLicenseKey",       new CDalvidexVBSTypeInfoHolder("SetLicenseKey", RuntimeTypeInfoType.RTTI_FUNCTION,
                new CDalvidexVBSParamInfoHolder("licensekey", RuntimeParameterType.RTTI_PARAM_STRING))}
        };
        #endregion

        /// <summary>
        /// Maps script function names to their wrappers. The comparer is OrdinalIgnoreCase, so the
        /// lowercase keys also match "AddText", "ADDTEXT" or any other casing a script uses. Each
        /// entry casts the target with as, so it relies on being invoked on a DalvidexPdf instance.
        /// For wrappers that return void, the delegate returns 0 itself, so those script calls
        /// always yield 0.
        /// </summary>
        static Dictionary<string, InternalStaticFunction> s_delegates = new Dictionary<string, InternalStaticFunction>(StringComparer.OrdinalIgnoreCase) {
            {"seterrorhandling",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapSetErrorHandling(n, t, p); }},
            {"create",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { (h as DalvidexPdf).WrapCreate(n, t, p); return 0; }},
            {"addtextsetxy",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { (h as DalvidexPdf).WrapAddTextSetXY(n, t, p); return 0; }},
            {"addtextsetx",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { (h as DalvidexPdf).WrapAddTextSetX(n, t, p); return 0; }},
            {"addtext",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { (h as DalvidexPdf).WrapAddText(n, t, p); return 0; }},
            {"addtextline",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { (h as DalvidexPdf).WrapAddTextLine(n, t, p); return 0; }},
            {"newline",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { (h as DalvidexPdf).WrapNewLine(n, t, p); return 0; }},
            {"settablewidth",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapSetTableWidth(n, t, p); }},
            {"setalignment",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapSetAlignment(n, t, p); }},
            {"setfont",delegate(IRuntimeObject h, string n, InvokeType t, object[] p) { return (h as DalvidexPdf).WrapSetFont(n, t, p); }},
            {"setfontsize",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapSetFontSize(n, t, p); }},
            {"setfontstyle",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapSetFontStyle(n, t, p); }},
            {"setfontcolor",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapSetFontColor(n, t, p); }},
            {"addtextfieldsetx",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddTextFieldSetX(n, t, p); }},
            {"addtextfieldsetxy",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddTextFieldSetXY(n, t, p); }},
            {"addimage",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddImage(n, t, p); }},
            {"addimagesetxy",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddImageSetXY(n, t, p); }},
            {"addimagesetx",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddImageSetX(n, t, p); }},
            {"newpage",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).newPage(); }},
            {"addtitle",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddTitle(n, t, p); }},
            {"addauthor",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddAuthor(n, t, p); }},
            {"addcreationdate",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).addCreationDate(); }},
            {"addcreator",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddCreator(n, t, p); }},
            {"addkeywords",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddKeywords(n, t, p); }},
            {"addheader",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddHeader(n, t, p); }},
            {"setencryption",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapSetEncryption(n, t, p); }},
            {"encryptwithcertificate",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { (h as DalvidexPdf).WrapSetEncryptionWithCertificate(n, t, p); return 0; }},
            {"signpdfwithkey",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapSignPdfWithKey(n, t, p); }},
            {"setcompression",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapSetCompression(n, t, p); }},
            {"setpdfversion",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapSetPDFVersion(n, t, p); }},
            {"addsubject",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddSubject(n, t, p); }},
            {"addbarcode",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddBarcode(n, t, p); }},
            {"addsquare",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddSquare(n, t, p); }},
            {"addrectangle",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddRectangle(n, t, p); }},
            {"addrectanglesetx",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddRectangleSetX(n, t, p); }},
            {"createtable",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapCreateTable(n, t, p); }},
            {"addtable",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).addTable(); }},
            {"addtablesetxy",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddTableSetXY(n, t, p); }},
            {"setcellborder",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapSetCellBorder(n, t, p); }},
            {"addcelltext",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddCellText(n, t, p); }},
            {"addcellimage",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddCellImage(n, t, p); }},
            {"addcheckboxsetx",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddCheckboxSetX(n, t, p); }},
            {"addcheckboxsetxy",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddCheckboxSetXY(n, t, p); }},
            {"addhyperlink",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddHyperlink(n, t, p); }},
            {"addcellhyperlink",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddCellHyperlink(n, t, p); }},
            {"addattachment",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddAttachment(n, t, p); }},
            {"permissions",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapPermissions(n, t, p); }},
            {"addpermission",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapAddPermission(n, t, p); }},
            {"open",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)    { return (h as DalvidexPdf).open(); }},
            {"close",delegate(IRuntimeObject h, string n, InvokeType t, object[] p) { return (h as DalvidexPdf).close(); }},
            {"getcurrentpage",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).getCurrentPage(); }},
            {"decryptpdf",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapDecryptPDF(n, t, p); }},
            {"encryptpdf",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapEncryptPDF(n, t, p); }},
            {"launchpdf",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapLaunchPDF(n, t, p); }},
            {"delete",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).delete(); }},
            {"flattenpdf",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return (h as DalvidexPdf).WrapFlattenPDF(n, t, p); }},
            {"beginheader",delegate(IRuntimeObject h, string n, InvokeType t, object[] p) { return (h as DalvidexPdf).beginHeader(); }},
            {"endheader",delegate(IRuntimeObject h, string n, InvokeType t, object[] p) { return (h as DalvidexPdf).endHeader(); }},
            {"beginfooter",delegate(IRuntimeObject h, string n, InvokeType t, object[] p) { return (h as DalvidexPdf).beginFooter(); }},
            {"endfooter",delegate(IRuntimeObject h, string n, InvokeType t, object[] p) { return (h as DalvidexPdf).endFooter(); }},
            {"setlicensekey",delegate(IRuntimeObject h, string n, InvokeType t, object[] p)  { return 0; }}
        };

        /// <summary>
        /// Builds the object for one runtime, dispatcher and script object name. The base
        /// constructor receives the same three values before any field here is assigned, so the
        /// base class runs its own setup first.
        /// </summary>
        public DalvidexPdf(IScriptRuntime Runtime, CoreDispatcher Dispatcher, String ObjectName)
                                                        : base(Runtime, Dispatcher, ObjectName)
        {
            // Keeps the runtime in m_runtime. The IDalvidexApp cast a few lines down reads from
            // this field, so this assignment has to stay before that cast.
            m_runtime = Runtime;
            // as gives null when the runtime does not implement IDalvidexFileUtils, so m_fileUtils
            // may be null after construction.
            m_fileUtils = Runtime as IDalvidexFileUtils;
            // Stores the dispatcher exactly as passed. CoreDispatcher is the Windows.UI.Core
            // dispatcher tied to a UI thread. The constructor does not check it, so m_dispatcher
            // holds whatever the caller supplied.
            m_dispatcher = Dispatcher;
            // m_app is set only when the runtime implements IDalvidexApp; otherwise it keeps its
            // null initial value. m_runtime was assigned from Runtime just above, so the is check
            // and the as cast test the same object.
            if (Runtime is IDalvidexApp)
                m_app = m_runtime as IDalvidexApp;
        }
        /// <summary>
        /// Overrides the base hook that supplies the function delegates. It hands over the shared
        /// static dictionary itself, not a copy, so a change made through m_staticDelegates would
        /// be seen by every DalvidexPdf.
        /// </summary>
        protected override void FillDelegatesList()
        {
            m_staticDelegates = s_delegates;
        }

        /// <summary>
        /// Overrides the base hook that supplies type info. As with the delegates, the static
        /// dictionary is assigned by reference, so all instances see one shared table.
        /// </summary>
        protected override void FillTypeInfoList()
        {
            m_typeInfoList = s_typeinfolist;
        }

        #region ObjectMethods
        /// <summary>
        /// Forwards a create call that has no paper size to the three-argument overload, with zero
        /// width and height. WrapCreate takes this path when a script passes one argument, so
        /// Create("out.pdf") becomes create("out.pdf", 0, 0). How zero is treated is decided by
        /// that overload.
        /// </summary>
        public void create(String path)
        {
            create(path, 0, 0);
        }
        /// <summary>
        /// Passes null in the alignment position. WrapAddText calls this when a script gives only
        /// the text, so AddText("Hi") ends up as addText("Hi", null).
        /// </summary>
        public void addText(String txt)
        {
            addText(txt, null);
        }
        /// <summary>
        /// Passes null as the alignment, as addText does. WrapAddTextLine reaches this when a
        /// script passes a single argument, so AddTextLine("Hi") becomes addTextLine("Hi", null).
        /// </summary>
        public void addTextLine(String txt)
        {
            addTextLine(txt, null);
        }
        public void permissions(string param)
        {
        }
        /// <summary>
        /// Deletes the file that WritePath maps name to. A null or empty name returns at once,
        /// before WritePath is called. A path that does not exist is skipped rather than handed to
        /// File.Delete. Exceptions from File.Delete, such as an IOException for a file in use or an
        /// UnauthorizedAccessException, are not caught here and reach the caller.
        /// </summary>
        public void delete(String name)
        {
            if (string.IsNullOrEmpty(name)) return;
            // The name is resolved through WritePath rather than used directly, so the file
            // checked and deleted is the one at the mapped location, not at the raw name.
            string path = WritePath(name);
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        }
        #endregion

        #region WrapperFunctions

        /// <summary>
        /// Runs CheckNullParameters and then CheckIncorrectParamCount with 1 before reading
        /// FunctionParams[0], so the index is read only after both checks. The width is converted
        /// with SafeToInt, so setTableWidth always receives an int. Its result is returned
        /// unchanged to the delegate and from there to the script.
        /// </summary>
        private int WrapSetTableWidth(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            int width = CNumberUtils.SafeToInt(FunctionParams[0]);
            return setTableWidth(width);
        }

        /// <summary>
        /// Checks for null and for a count of 1, then passes the argument to setAlignment as a
        /// string from SafeToString. Unlike the alignment argument of AddText and AddTextLine, this
        /// value is not lowercased, so it arrives in the script's own casing.
        /// </summary>
        private int WrapSetAlignment(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            string alignment = CStringUtils.SafeToString(FunctionParams[0]);
            return setAlignment(alignment);
        }

        /// <summary>
        /// Takes one argument, the font name, as a string, and passes it to setFont in the script's
        /// own casing. setFont's return value becomes the script's result.
        /// </summary>
        private int WrapSetFont(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            string font = CStringUtils.SafeToString(FunctionParams[0]);
            return setFont(font);
        }

        /// <summary>
        /// Takes one argument and converts it with SafeToInt, so setFontSize always receives a
        /// whole number. A fractional size from the script is whatever SafeToInt makes of it, never
        /// a float.
        /// </summary>
        private int WrapSetFontSize(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            int size = CNumberUtils.SafeToInt(FunctionParams[0]);
            return setFontSize(size);
        }

        /// <summary>
        /// Lowercases the style with ToLower after SafeToString. "Bold", "BOLD" and "bold"
        /// therefore all reach setFontStyle as "bold", so setFontStyle only has to compare against
        /// lowercase names. ToLower uses the current culture's casing rules.
        /// </summary>
        private int WrapSetFontStyle(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            string style = CStringUtils.SafeToString(FunctionParams[0]).ToLower();
            return setFontStyle(style);
        }

        /// <summary>
        /// Passes the color text exactly as given. Whatever format the script uses is interpreted
        /// by setFontColor, not here.
        /// </summary>
        private int WrapSetFontColor(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            string color = CStringUtils.SafeToString(FunctionParams[0]);
            return setFontColor(color);
        }

        /// <summary>
        /// Expects four arguments in the order name, width, height, x. The last three go through
        /// SafeToInt even though the type info lists them as strings, so addTextFieldSetX receives
        /// ints whatever the script passed.
        /// </summary>
        private int WrapAddTextFieldSetX(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 4);
            string name = CStringUtils.SafeToString(FunctionParams[0]);
            int width = CNumberUtils.SafeToInt(FunctionParams[1]);
            int height = CNumberUtils.SafeToInt(FunctionParams[2]);
            int posx = CNumberUtils.SafeToInt(FunctionParams[3]);
            return addTextFieldSetX(name, width, height, posx);
        }

        /// <summary>
        /// Same as WrapAddTextFieldSetX with a fifth argument, y. The order is name, width, height,
        /// x, y, and the four numeric values are converted with SafeToInt.
        /// </summary>
        private int WrapAddTextFieldSetXY(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 5);
            string name = CStringUtils.SafeToString(FunctionParams[0]);
            int width = CNumberUtils.SafeToInt(FunctionParams[1]);
            int height = CNumberUtils.SafeToInt(FunctionParams[2]);
            int posx = CNumberUtils.SafeToInt(FunctionParams[3]);
            int posy = CNumberUtils.SafeToInt(FunctionParams[4]);
            return addTextFieldSetXY(name, width, height, posx, posy);
        }

        /// <summary>
        /// Expects three arguments: path, x scale and y scale. Both scales are converted with
        /// SafeToFloat. The count check uses 3, so a script has to supply both scales here, even
        /// though the type info marks them noParam.
        /// </summary>
        private int WrapAddImage(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 3);
            string path = CStringUtils.SafeToString(FunctionParams[0]);
            float scalex = CNumberUtils.SafeToFloat(FunctionParams[1]);
            float scaley = CNumberUtils.SafeToFloat(FunctionParams[2]);
            return addImage(path, scalex, scaley);
        }

        /// <summary>
        /// Expects five arguments: path, x, y, x scale, y scale. The positions are converted with
        /// SafeToInt and the scales with SafeToFloat, so addImageSetXY receives int coordinates and
        /// float scales.
        /// </summary>
        private int WrapAddImageSetXY(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 5);
            string path = CStringUtils.SafeToString(FunctionParams[0]);
            int posx = CNumberUtils.SafeToInt(FunctionParams[1]);
            int posy = CNumberUtils.SafeToInt(FunctionParams[2]);
            float scalex = CNumberUtils.SafeToFloat(FunctionParams[3]);
            float scaley = CNumberUtils.SafeToFloat(FunctionParams[4]);
            return addImageSetXY(path, posx, posy, scalex, scaley);
        }

        /// <summary>
        /// Expects four arguments: path, x, x scale, y scale. The position is converted with
        /// SafeToInt and the scales with SafeToFloat. The vertical placement is left to
        /// addImageSetX.
        /// </summary>
        private int WrapAddImageSetX(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 4);
            string path = CStringUtils.SafeToString(FunctionParams[0]);
            int posx = CNumberUtils.SafeToInt(FunctionParams[1]);
            float scalex = CNumberUtils.SafeToFloat(FunctionParams[2]);
            float scaley = CNumberUtils.SafeToFloat(FunctionParams[3]);
            return addImageSetX(path, posx, scalex, scaley);
        }

        /// <summary>
        /// Takes one argument, the title text, and returns addTitle's result to the script
        /// unchanged.
        /// </summary>
        private int WrapAddTitle(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            string title = CStringUtils.SafeToString(FunctionParams[0]);
            return addTitle(title);
        }

        /// <summary>
        /// Takes one argument, the author text, and returns addAuthor's result to the script.
        /// </summary>
        private int WrapAddAuthor(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            string author = CStringUtils.SafeToString(FunctionParams[0]);
            return addAuthor(author);
        }

        /// <summary>
        /// Reached through the "addcreator" delegate key. It takes one argument and returns
        /// addCreator's result.
        /// </summary>
        private int WrapAddCreator(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            string creator = CStringUtils.SafeToString(FunctionParams[0]);
            return addCreator(creator);
        }

        /// <summary>
        /// Takes one argument, the keywords as a single string, and passes it on without splitting
        /// it. Any separation of the keywords is left to addKeywords.
        /// </summary>
        private int WrapAddKeywords(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            string keywords = CStringUtils.SafeToString(FunctionParams[0]);
            return addKeywords(keywords);
        }

        /// <summary>
        /// Expects two arguments, read in order as name and then content, and passes both to
        /// addHeader as strings.
        /// </summary>
        private int WrapAddHeader(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 2);
            string name = CStringUtils.SafeToString(FunctionParams[0]);
            string content = CStringUtils.SafeToString(FunctionParams[1]);
            return addHeader(name, content);
        }

        /// <summary>
        /// Expects three arguments: user password, owner password and encryption type. Only the
        /// encryption type is lowercased. The passwords keep their exact characters, because
        /// changing their case would change the passwords themselves.
        /// </summary>
        private int WrapSetEncryption(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 3);
            string userpass = CStringUtils.SafeToString(FunctionParams[0]);
            string ownerpass = CStringUtils.SafeToString(FunctionParams[1]);
            string encryptionType = CStringUtils.SafeToString(FunctionParams[2]).ToLower();
            return setEncryption(userpass, ownerpass, encryptionType);
        }
        /// <summary>
        /// Expects three arguments: source path, destination path and certificate path. The wrapper
        /// returns void, and its delegate returns 0 after calling it, so a script always sees 0
        /// from EncryptWithCertificate.
        /// </summary>
        private void WrapSetEncryptionWithCertificate(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 3);
            string srcpath = CStringUtils.SafeToString(FunctionParams[0]);
            string destpath = CStringUtils.SafeToString(FunctionParams[1]);
            string certPath = CStringUtils.SafeToString(FunctionParams[2]);

            encryptWithCertificate(srcpath, destpath, certPath);
            return;
        }

        /// <summary>
        /// Expects six arguments in the order source, destination, key store path, key store
        /// password, key alias, key password. None of the strings is lowercased, so the passwords
        /// and the alias keep their exact characters when they reach signPdfWithKey.
        /// </summary>
        private int WrapSignPdfWithKey(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 6);
            string srcpath = CStringUtils.SafeToString(FunctionParams[0]);
            string destpath = CStringUtils.SafeToString(FunctionParams[1]);
            string keyStorePath = CStringUtils.SafeToString(FunctionParams[2]);
            string keyStorePassword = CStringUtils.SafeToString(FunctionParams[3]);
            string keyAlias = CStringUtils.SafeToString(FunctionParams[4]);
            string keyPassword = CStringUtils.SafeToString(FunctionParams[5]);
            return signPdfWithKey(srcpath, destpath, keyStorePath, keyStorePassword, keyAlias, keyPassword);
        }

        /// <summary>
        /// Parses the argument's text as a boolean with ParseBoolValue, passing true as its second
        /// argument. The checkbox wrappers pass false in that position, so compression and checkbox
        /// flags are parsed with different second arguments. Keep this in mind when changing
        /// either.
        /// </summary>
        private int WrapSetCompression(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            bool compress = CStringUtils.ParseBoolValue(CStringUtils.SafeToString(FunctionParams[0]), true);
            return setCompression(compress);
        }

        /// <summary>
        /// Passes the version text to setPDFVersion exactly as the script gave it. Any parsing of
        /// the version is done by setPDFVersion.
        /// </summary>
        private int WrapSetPDFVersion(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            string version = CStringUtils.SafeToString(FunctionParams[0]);
            return setPDFVersion(version);
        }

        /// <summary>
        /// Takes one argument, the subject text, and returns addSubject's result to the script.
        /// </summary>
        private int WrapAddSubject(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            string subject = CStringUtils.SafeToString(FunctionParams[0]);
            return addSubject(subject);
        }

        /// <summary>
        /// Converts x and y with SafeToInt and both scales with SafeToFloat. The data and type
        /// strings are not lowercased, so the barcode type name reaches addBarCode in the script's
        /// casing.
        /// </summary>
        private int WrapAddBarcode(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            // Takes the six arguments its type info names: data, type, x, y, x scale, y scale.
            CheckIncorrectParamCount(FunctionName, FunctionParams, 6);
            string data = CStringUtils.SafeToString(FunctionParams[0]);
            string type = CStringUtils.SafeToString(FunctionParams[1]);
            int x = CNumberUtils.SafeToInt(FunctionParams[2]);
            int y = CNumberUtils.SafeToInt(FunctionParams[3]);
            float scalex = CNumberUtils.SafeToFloat(FunctionParams[4]);
            float scaley = CNumberUtils.SafeToFloat(FunctionParams[5]);
            return addBarCode(data, type, x, y, scalex, scaley);
        }

        /// <summary>
        /// Expects six arguments: x, y, size, line width, background color, line color. The first
        /// four are converted with SafeToInt and the colors are passed as text. The count check
        /// uses 6, so a script has to supply line width and both colors.
        /// </summary>
        private int WrapAddSquare(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 6);
            int x = CNumberUtils.SafeToInt(FunctionParams[0]);
            int y = CNumberUtils.SafeToInt(FunctionParams[1]);
            int size = CNumberUtils.SafeToInt(FunctionParams[2]);
            int linewidth = CNumberUtils.SafeToInt(FunctionParams[3]);
            string backcolor = CStringUtils.SafeToString(FunctionParams[4]);
            string linecolor = CStringUtils.SafeToString(FunctionParams[5]);
            return addSquare(x, y, size, linewidth, backcolor, linecolor);
        }

        /// <summary>
        /// Expects seven arguments: x, y, width, height, line width, background color, line color.
        /// The numeric ones go through SafeToInt and the two colors stay strings.
        /// </summary>
        private int WrapAddRectangle(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 7);
            int x = CNumberUtils.SafeToInt(FunctionParams[0]);
            int y = CNumberUtils.SafeToInt(FunctionParams[1]);
            int width = CNumberUtils.SafeToInt(FunctionParams[2]);
            int height = CNumberUtils.SafeToInt(FunctionParams[3]);
            int linewidth = CNumberUtils.SafeToInt(FunctionParams[4]);
            string backcolor = CStringUtils.SafeToString(FunctionParams[5]);
            string linecolor = CStringUtils.SafeToString(FunctionParams[6]);
            return addRectangle(x, y, width, height, linewidth, backcolor, linecolor);
        }

        /// <summary>
        /// Like WrapAddRectangle but without y. It expects six arguments in the order x, width,
        /// height, line width, background color, line color.
        /// </summary>
        private int WrapAddRectangleSetX(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 6);
            int x = CNumberUtils.SafeToInt(FunctionParams[0]);
            int width = CNumberUtils.SafeToInt(FunctionParams[1]);
            int height = CNumberUtils.SafeToInt(FunctionParams[2]);
            int linewidth = CNumberUtils.SafeToInt(FunctionParams[3]);
            string backcolor = CStringUtils.SafeToString(FunctionParams[4]);
            string linecolor = CStringUtils.SafeToString(FunctionParams[5]);
            return addRectangleSetX(x, width, height, linewidth, backcolor, linecolor);
        }

        /// <summary>
        /// Reached through the "createtable" delegate key. It takes one argument, the column count,
        /// converted with SafeToInt, and returns createTable's result.
        /// </summary>
        private int WrapCreateTable(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            int cols = CNumberUtils.SafeToInt(FunctionParams[0]);
            return createTable(cols);
        }

        /// <summary>
        /// Expects two arguments, x then y, both converted with SafeToInt, and returns
        /// addTableSetXY's result.
        /// </summary>
        private int WrapAddTableSetXY(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 2);
            int x = CNumberUtils.SafeToInt(FunctionParams[0]);
            int y = CNumberUtils.SafeToInt(FunctionParams[1]);
            return addTableSetXY(x, y);
        }

        /// <summary>
        /// Passes the border setting as text to setCellBorder. The value is not lowercased here.
        /// </summary>
        private int WrapSetCellBorder(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            string border = CStringUtils.SafeToString(FunctionParams[0]);
            return setCellBorder(border);
        }

        /// <summary>
        /// Accepts one or two arguments, and the count picks the overload. For example,
        /// AddCellText("Total") calls addCellText("Total"), while AddCellText("Total", "red") calls
        /// addCellText("Total", "red") with the second value as the background color.
        /// </summary>
        private int WrapAddCellText(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1, 2);
            string text = CStringUtils.SafeToString(FunctionParams[0]);
            if (FunctionParams.Length == 1)
                return addCellText(text);
            else
            {
                string backcolor = CStringUtils.SafeToString(FunctionParams[1]);
                return addCellText(text, backcolor);
            }
        }

        /// <summary>
        /// Accepts three or four arguments: path, x scale, y scale and an optional background
        /// color. Both scales go through SafeToInt, unlike the image wrappers that use SafeToFloat.
        /// With three arguments the three-parameter addCellImage is called, and with four the color
        /// is passed as well.
        /// </summary>
        private int WrapAddCellImage(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 3, 4);
            string path = CStringUtils.SafeToString(FunctionParams[0]);
            int scalex = CNumberUtils.SafeToInt(FunctionParams[1]);
            int scaley = CNumberUtils.SafeToInt(FunctionParams[2]);
            if (FunctionParams.Length == 3)
                return addCellImage(path, scalex, scaley);
            else
            {
                string backcolor = CStringUtils.SafeToString(FunctionParams[3]);
                return addCellImage(path, scalex, scaley, backcolor);
            }
        }

        /// <summary>
        /// Expects six arguments: label, x, size, checkbox type, checked, read-only. The last two
        /// are parsed from text by ParseBoolValue with false as its second argument. The checkbox
        /// type is passed in the script's casing.
        /// </summary>
        private int WrapAddCheckboxSetX(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 6);
            string label = CStringUtils.SafeToString(FunctionParams[0]);
            int x = CNumberUtils.SafeToInt(FunctionParams[1]);
            int size = CNumberUtils.SafeToInt(FunctionParams[2]);
            string checkboxType = CStringUtils.SafeToString(FunctionParams[3]);
            bool defaultValue = CStringUtils.ParseBoolValue(CStringUtils.SafeToString(FunctionParams[4]), false);
            bool readOnly = CStringUtils.ParseBoolValue(CStringUtils.SafeToString(FunctionParams[5]), false);

            return addCheckboxSetX(label, x, size, checkboxType, defaultValue, readOnly);
        }

        /// <summary>
        /// Same as WrapAddCheckboxSetX with y inserted after x. That makes seven arguments, and the
        /// two flags are read from positions 5 and 6.
        /// </summary>
        private int WrapAddCheckboxSetXY(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 7);
            string label = CStringUtils.SafeToString(FunctionParams[0]);
            int x = CNumberUtils.SafeToInt(FunctionParams[1]);
            int y = CNumberUtils.SafeToInt(FunctionParams[2]);
            int size = CNumberUtils.SafeToInt(FunctionParams[3]);
            string checkboxType = CStringUtils.SafeToString(FunctionParams[4]);
            bool defaultValue = CStringUtils.ParseBoolValue(CStringUtils.SafeToString(FunctionParams[5]), false);
            bool readOnly = CStringUtils.ParseBoolValue(CStringUtils.SafeToString(FunctionParams[6]), false);
            return addCheckboxSetXY(label, x, y, size, checkboxType, defaultValue, readOnly);
        }

        /// <summary>
        /// Expects two arguments: the displayed content first, then the URL. Both are passed as
        /// strings to addHyperlink.
        /// </summary>
        private int WrapAddHyperlink(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 2);
            string content = CStringUtils.SafeToString(FunctionParams[0]);
            string url = CStringUtils.SafeToString(FunctionParams[1]);
            return addHyperlink(content, url);
        }

        /// <summary>
        /// Takes one argument, the path of the file to attach, and returns addAttachment's result.
        /// </summary>
        private int WrapAddAttachment(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            string path = CStringUtils.SafeToString(FunctionParams[0]);
            return addAttachment(path);

        }

        /// <summary>
        /// Accepts two or three arguments: content, URL and an optional background color. The count
        /// picks which addCellHyperlink overload is called.
        /// </summary>
        private int WrapAddCellHyperlink(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 2, 3);
            string content = CStringUtils.SafeToString(FunctionParams[0]);
            string url = CStringUtils.SafeToString(FunctionParams[1]);
            if (FunctionParams.Length == 2)
                return addCellHyperlink(content, url);
            else
            {
                string backcolor = CStringUtils.SafeToString(FunctionParams[2]);
                return addCellHyperlink(content, url, backcolor);
            }
        }
        /// <summary>
        /// Performs neither the null check nor the count check and never reads FunctionParams. Any
        /// arguments a script passes are ignored, and the parameterless permissions() supplies the
        /// result.
        /// </summary>
        private int WrapPermissions(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            return permissions();
        }
        /// <summary>
        /// Takes one argument, the permission name as text, and passes it to addPermission without
        /// lowercasing it.
        /// </summary>
        private int WrapAddPermission(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            string perm = CStringUtils.SafeToString(FunctionParams[0]);
            return addPermission(perm);
        }

        /// <summary>
        /// Accepts two or three arguments, and the count picks both the overload and the way the
        /// arguments are read.
        /// </summary>
        private int WrapDecryptPDF(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 2, 3);
            string source, dest, ownpass;
            if (FunctionParams.Length == 2)
            {
                // With two arguments, the first is the source path and the second the owner
                // password, and the two-parameter decryptPDF is called.
                source = CStringUtils.SafeToString(FunctionParams[0]);
                ownpass = CStringUtils.SafeToString(FunctionParams[1]);
                return decryptPDF(source, ownpass);
            }
            else
            {
                // With three arguments, the first is stored in dest and the second in source, and
                // decryptPDF receives them in that order. For example, DecryptPDF("a", "b", "pw")
                // calls decryptPDF("a", "b", "pw").
                dest = CStringUtils.SafeToString(FunctionParams[0]);
                source = CStringUtils.SafeToString(FunctionParams[1]);
                ownpass = CStringUtils.SafeToString(FunctionParams[2]);
                return decryptPDF(dest, source, ownpass);
            }
        }

        /// <summary>
        /// Expects five arguments: source, destination path, user password, owner password,
        /// encryption type. The encryption type is not lowercased here, unlike in
        /// WrapSetEncryption.
        /// </summary>
        private int WrapEncryptPDF(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 5);
            string source = CStringUtils.SafeToString(FunctionParams[0]);
            string path = CStringUtils.SafeToString(FunctionParams[1]);
            string userPass = CStringUtils.SafeToString(FunctionParams[2]);
            string ownerPass = CStringUtils.SafeToString(FunctionParams[3]);
            string encryptType = CStringUtils.SafeToString(FunctionParams[4]);
            return encryptPDF(source, path, userPass, ownerPass, encryptType);
        }
        /// <summary>
        /// Performs no checks and ignores any arguments, so extra values from a script do not cause
        /// a count check here. launchPDF takes no parameters and its result is returned.
        /// </summary>
        private int WrapLaunchPDF(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            return launchPDF();
        }
        /// <summary>
        /// Accepts one or two arguments. With one, it is taken as the owner password. With two, the
        /// first is a path and the second the owner password.
        /// </summary>
        private int WrapFlattenPDF(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1, 2);
            if (FunctionParams.Length == 1)
            {
                string ownerPass = CStringUtils.SafeToString(FunctionParams[0]);
                return flattenPDF(ownerPass);
            }
            else
            {
                string path = CStringUtils.SafeToString(FunctionParams[0]);
                string ownerPass = CStringUtils.SafeToString(FunctionParams[1]);
                return flattenPDF(path, ownerPass);
            }
        }

        /// <summary>
        /// Returns void, so the delegate always gives the script 0. lines starts at 1, and the
        /// conversion sits in a try block. If SafeToInt throws on the argument, lines falls back to
        /// 1 and exactly one line is added rather than the call failing.
        /// </summary>
        private void WrapNewLine(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            int lines = 1;
            try
            {
                lines = CNumberUtils.SafeToInt(FunctionParams[0]);
            }
            catch (Exception) { lines = 1; }
            newLine(lines);
        }

        /// <summary>
        /// Accepts one or two arguments. With two, the alignment is lowercased inside the call, so
        /// "Center" and "CENTER" both arrive as "center". With one, the overload above passes null
        /// as the alignment.
        /// </summary>
        private void WrapAddTextLine(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1, 2);
            string txt = CStringUtils.SafeToString(FunctionParams[0]);
            string align = null;
            if (FunctionParams.Length == 2)
                addTextLine(txt, align = CStringUtils.SafeToString(FunctionParams[1]).ToLower());
            else
                addTextLine(txt);
        }

        /// <summary>
        /// Same rule as WrapAddTextLine: an optional second argument is lowercased and passed as
        /// the alignment, and a single argument leads to addText(txt, null).
        /// </summary>
        private void WrapAddText(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1, 2);
            string txt = CStringUtils.SafeToString(FunctionParams[0]);
            string align = null;
            if (FunctionParams.Length == 2)
                addText(txt, align = CStringUtils.SafeToString(FunctionParams[1]).ToLower());
            else
                addText(txt);
        }

        /// <summary>
        /// Expects two arguments, the text and x, with x converted by SafeToInt. The delegate
        /// returns 0 after this void wrapper.
        /// </summary>
        private void WrapAddTextSetX(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 2);
            string txt = CStringUtils.SafeToString(FunctionParams[0]);
            int x = CNumberUtils.SafeToInt(FunctionParams[1]);
            addTextSetX(txt, x);
        }

        /// <summary>
        /// Expects three arguments, the text, x and y, with both positions converted by SafeToInt.
        /// The script always gets 0 back.
        /// </summary>
        private void WrapAddTextSetXY(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 3);
            string txt = CStringUtils.SafeToString(FunctionParams[0]);
            int x = CNumberUtils.SafeToInt(FunctionParams[1]);
            int y = CNumberUtils.SafeToInt(FunctionParams[2]);
            addTextSetXY(txt, x, y);
        }

        /// <summary>
        /// Accepts one argument (a path) or three (a path, paper width and paper height). The count
        /// decides which create overload runs.
        /// </summary>
        private void WrapCreate(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            // The count check runs only when the count is neither 1 nor 3, and then with 1 as the
            // expected count. A call with two or four arguments is therefore checked as if one
            // argument were expected.
            if (FunctionParams.Length != 1 && FunctionParams.Length != 3)
                CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            string path = CStringUtils.SafeToString(FunctionParams[0]);
            if (FunctionParams.Length == 3)
            {

                // SafeToFloat's float result is widened to double here, so the three-argument
                // create receives doubles. Create("a.pdf", 500, 700) reaches create("a.pdf",
                // 500.0, 700.0) when SafeToFloat yields 500 and 700.
                double paperWidth = CNumberUtils.SafeToFloat(FunctionParams[1]);
                double paperHeight = CNumberUtils.SafeToFloat(FunctionParams[2]);
                create(path, paperWidth, paperHeight);
            }
            else
                create(path);

        }

        /// <summary>
        /// Internal rather than private, so other code in the assembly can call it as well as the
        /// "seterrorhandling" delegate. The mode is lowercased, so setErrorHandling sees one casing
        /// whatever the script used.
        /// </summary>
        internal int WrapSetErrorHandling(string FunctionName, InvokeType FunctionType, object[] FunctionParams)
        {
            CheckNullParameters(FunctionName, FunctionParams);
            CheckIncorrectParamCount(FunctionName, FunctionParams, 1);
            String type = CStringUtils.SafeToString(FunctionParams[0]).ToLower();
            return setErrorHandling(type);
        }
        #endregion
    }

}
