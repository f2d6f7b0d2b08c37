/*
 * Writes a single field value into a data object and then carries out everything that follows from
 * the write. PutItem unwraps, validates and converts the incoming value by the field's declared
 * type. It records the previous value in m_lstOldValues, stores the new one in
 * m_lstNormalProperties and marks the object and its owner dirty. It then invalidates dependent
 * formulas, pushes the value into linked, mapped and translated fields, and stamps OBJTIMESTAMP.
 * The private helpers do the type formatting, password hashing, bit packing, mask expansion and
 * contents-collection setup, and several of them write back through the indexer or
 * SetPropertyValue, so PutItem is re-entered. m_nSetValDepth counts that nesting so that dirty
 * formulas are evaluated only once, when the outermost call returns.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Linq;

using Dalvidex.Xml;
using Dalvidex.DalvidexUtils;
using ParserLib;
using Dalvidex.Crypto.Factories;
using Dalvidex.Interfaces;

namespace Dalvidex.Runtime.Core {
    public partial class CDalvidexDataObject : CDalvidexDataObjectBase,IRuntimeObject {

		/// <summary>
		/// Flags is a bit set: 1 raises OnChange, 2 allows validation and 4 restores mapped fields.
		/// The default of -1 has every bit set, so all three apply. Every early return still passes
		/// through the finally block, so the depth counter stays balanced.
		/// </summary>
		protected virtual void PutItem(String FieldName,Object Value,Int32 Flags = -1) {
            // A JSON token is replaced by its underlying CLR value, so the type checks below see a
            // string, a long, a double and so on rather than a JValue.
            if (Value is JValue) {
                Value = ((JValue)Value).Value;
            }
            
            String strField;
            String PropType;
            String strAutoUpdField;
            String KusElement;
            Boolean bForce = true;
			Boolean bValidationPerformed = true;
            Boolean bModifyProp = false;
            Boolean bValueStored = false;
            Int64 id;
            Object OldValue = null;

            // Cleared on every entry, including nested calls, so after the call it reports only
            // whether this write changed something.
            m_bChangesMade = false;
            
            try {
				// Counts nested writes, because the helpers called below write other fields
				// through this same method; the matching decrement in finally triggers formula
				// evaluation only at depth zero.
				System.Threading.Interlocked.Increment(ref m_nSetValDepth);
				strField = FieldName;
                if(CStringUtils.IsEmptyString(strField)) {
					return;
                }

                // Names starting with "#" or "@" are dropped before anything is stored or
                // compared.
                if(strField.StartsWith("#",StringComparison.Ordinal) || strField.StartsWith("@",StringComparison.Ordinal)) {
                    // Field to be ignored by changes checking
					return;
                }
                // A leading "%" or a bit property from the owner collection is not stored as a
                // field of its own; it sets one bit of the field that it is linked to.
                if(strField.StartsWith("%",StringComparison.Ordinal)) {
                    // Bitmapped field
                    this.PutBitmappedProperty(FieldName,Value);
                    return;
                }
                if(m_owner.IsBitProperty(FieldName)) {
                    // Bitmapped field
                    this.PutBitmappedProperty(FieldName,Value);
                    return;
                }

                if(m_owner.IsFormulaProperty(FieldName)) {
                    // Formula field, ignored at this level
					return;
                }

                // A field that has a "method" attribute is not written here at all.
                KusElement = this.FieldPropertyValue(strField,"method");
                if(!CStringUtils.IsEmptyString(KusElement)) {
					return;
                }

                // A volatile field counts as changed even when the new value equals the old one,
                // and it is stored even when validation asks to resume.
                KusElement = this.FieldPropertyValue(strField,"volatile");
                if(CStringUtils.ParseBoolValue(KusElement,false)) {
                    bModifyProp = true;
                }
                // MAP_ fields are stored but never mark the object dirty.
                if(strField.StartsWith("MAP_",StringComparison.Ordinal)) {
                    bForce = false;
                }

                // Captures the current value before anything changes it; the old-values entry is
                // removed first, so a field without a previous value has no stale entry left
                // behind.
                m_lstNormalProperties.TryGetValue(strField,out OldValue);
                strField = FieldName;
                m_lstOldValues.Remove(strField);
                if(OldValue != null) {
                    m_lstOldValues[strField] = OldValue;
                }

                // A field with no declared type is handled as plain text "T".
                PropType = this.m_owner.PropType(FieldName);
                if(CStringUtils.IsEmptyString(PropType)) {
                    PropType = "T";
                }

                if(Value is String) {
                    String sVal = Value as String;
                    bool validate = false;
                    // String validation runs only when flag 2 is set, the field's "validate"
                    // attribute is true and the object is not being cloned.
                    if((Flags & 2) != 0) { // Validation requested
                        validate = CStringUtils.ParseBoolValue(this.FieldPropertyValue(FieldName,"validate"),false);
                        validate &= (!m_bIsCloning) ? true : false;
                        if(validate) {
                            object objValue = sVal;
                            bool resume = false;
                            // When validation fails and resume is false, the write is abandoned
                            // with nothing stored. When resume is true, bValidationPerformed
                            // becomes false: the string is then neither stored nor treated as a
                            // change.
                            if(!this.ValidateFieldValue(FieldName,ref objValue,ref resume)) {
                                if(!resume) {
                                    return;
                                } else {
                                    bValidationPerformed = false;
                                }
                            }
                            sVal = (String)objValue;
                        }
                    }

                    switch(PropType) {
                        // Password text is stored either as a hash, when "hash-type" is set, or as
                        // base64 of its single-byte characters. An empty password, or an empty
                        // result, leaves Value as it was passed in.
                        case "X":   // Password field
                            if(!CStringUtils.IsEmptyString(sVal)){
                                byte[] bytArr = new byte[sVal.Length];
                                CStringUtils.CopyAsBytes(sVal,bytArr,0);
                                String szHashType = this.FieldPropertyValue(FieldName,"hash-type");
                                if(!CStringUtils.IsEmptyString(szHashType)) {
                                    sVal = CalculatePasswordHash(FieldName,sVal,szHashType);
                                } else {
                                    sVal = Convert.ToBase64String(bytArr);
                                }

                                if(!CStringUtils.IsEmptyString(sVal)){
                                    Value = sVal;
                                }
                            }
                            break;
                        // A day/month/year string becomes yyyyMMdd text; see AdjustDate.
                        case "TD": // Date
                            sVal = this.AdjustDate(sVal);
                            Value = sVal;
                            break;
                        // Short month-year inputs are expanded to MM/yyyy; see AdjustMonthYear.
                        case "TM":  // Month Year format
                            sVal = this.AdjustMonthYear(sVal);
                            Value = sVal;
                            break;
                        // An account number written with a dot is zero-padded in the middle; see
                        // FormatAcc.
                        case "TB": // Account Number
                            sVal = this.FormatAcc(sVal);
                            Value = sVal;
                            break;
                        case "TN":    // Number
                            sVal = sVal.ToUpper();  // Force uppercase
                            Value = sVal;
                            break;
                        // First normalised to nnnn-nnnn-xx-nnnnnnnnnn, then rewritten by
                        // AdjustAccNumber to the 8#2#10 form, with its two middle digits computed
                        // when they are "XX".
                        case "TC":    // Credit Card
                            sVal = this.FormatCCC(sVal);
                            sVal = this.AdjustAccNumber(sVal);
                            Value = sVal;
                            break;
                        // For type "D", an empty or unparseable string stores null instead of
                        // throwing, so a bad date clears the field.
                        case "D":
                            if(CStringUtils.IsEmptyString(sVal)) {
                                Value = null;
                            } else {
                                DateTime dt;
                                if(!DateTime.TryParse(sVal,out dt)) {
                                    Value = null;
                                } else {
                                    Value = Convert.ToDateTime(sVal);
                                }
                            }
                            break;
                        default:
                            // "N" alone converts to Int64 and any longer N-type (for example "N2")
                            // converts to Double. Other types keep the string.
                            if (PropType.StartsWith("N",StringComparison.Ordinal)) {
                                if (PropType.Length == 1) {
                                    // Map to Numeric to Long
                                    Int64 value = CNumberUtils.SafeToLong(sVal);
                                    Value = value;
                                } else {
                                    // Map to Numeric to Double
                                    Double dVal = CNumberUtils.SafeToDouble(sVal);
                                    Value = dVal;
                                }
                            }
                            break;
                    }

                    if (Value is String) {
                        // AHORA se chequea si el campo requiere protección
                        String szProtect = this.FieldPropertyValue(FieldName,"protect");
                        Boolean bProtect = CStringUtils.ParseBoolValue(szProtect,false);
                        if (bProtect) {
                            // Protection applies only when the field also has a "size". The text
                            // is padded to that width before encoding, so "ab" with size 4 is
                            // encoded as "ab  ".
                            String pwSize = this.FieldPropertyValue(FieldName,"size");
                            if (!CStringUtils.IsEmptyString(pwSize)) {
                                Value = sVal = ProtectString(sVal,id = Convert.ToInt32(pwSize));
                            }
                        }
                        // The string is stored only when validation did not ask to resume. Loads
                        // that are not clones keep bForce false, so reading from storage never
                        // marks the object dirty.
                        if(bValidationPerformed) {
                            m_lstOldValues[FieldName] = OldValue;
                            // Propiedades mapeadas y cargas sin clonado no hacen dirty
                            if(FieldName.StartsWith("MAP_",StringComparison.Ordinal) || ((m_bIsLoading) && (!m_bIsCloning))) {
                                bForce = false;
                            }
                            m_lstNormalProperties[FieldName] = Value;
                            bValueStored = true;
                        }
                    }
                } else {
                    // Doubles in integer numeric fields are stored as long
                    if(Value is double) {
                        // A double written into an integer "N" field is kept as a long, matching
                        // what the string path produces for the same type.
                        if(PropType.Equals("N",StringComparison.Ordinal)) {
                            Value = CNumberUtils.SafeToLong(Value);
                        }
                    }
                }

                // Covers every value that is not a string, including strings that the switch above
                // turned into a number, a date or null. For those, validation can run a second
                // time on the converted value.
                if (!(Value is String) && !bValueStored) {
                    // A zero in an ID-prefixed field is stored as null, so for example IDCLIENT =
                    // 0 reads back as no reference.
                    if (FieldName.StartsWith("ID", StringComparison.Ordinal) && CObjUtils.IsLong(Value)) {
                        Int64 Num = CNumberUtils.SafeToLong(Value);
                        if (Num == 0) Value = null;
                    }

                    if((Flags & 2) != 0) { // Validation requested
                        KusElement = this.FieldPropertyValue(FieldName,"validate");
                        Boolean bValidate;
                        if(bValidate = CStringUtils.ParseBoolValue(KusElement,false)) { // Validation requested
                            if(!m_bIsCloning) {
                                Boolean resume = false;
                                object objValue = Value;
                                if(!this.ValidateFieldValue(FieldName,ref objValue,ref resume)) {
                                    if(!resume) {
                                        return ;
                                    } else {
                                        bValidationPerformed = false;
                                    }
                                }
                                Value = objValue;
                            } else {
                                // Do not allow value restriction while cloning
                            }
                        }
                    }

                    // Unlike a string, a non-string value is still stored when validation asked to
                    // resume, provided the field is volatile.
                    if((bValidationPerformed)||(bModifyProp)) {
                        m_lstOldValues[FieldName] = OldValue;
                        m_lstNormalProperties[FieldName] = Value;
                    }
                }

                // Change handling needs a real difference (or a volatile field), no plain load in
                // progress (a clone counts as a real change) and a write that was stored after
                // validation.
                if(((!CObjUtils.Equal(OldValue, Value)) || (bModifyProp)) && ((!m_bIsLoading) || (m_bIsCloning)) && bValidationPerformed) {
                    if(bForce) {
                        this.SetDirty(true);
                        // The dirty list keeps each field name once, however often it is
                        // rewritten.
                        if(!m_lstDirtyProperties.Contains(FieldName)) {
                            m_lstDirtyProperties.Add(FieldName);
                        }
                    }
                    m_bChangesMade = true;

                    if(m_bUseTimestamp) {
                        m_dtTimeStamp = DateTime.Now;
                    }

                    // Only the formulas that name this field as a trigger are marked invalid; they
                    // are evaluated later, in the finally block.
                    lock (m_formulaLocker) {
                        if (m_formulas != null) {
                            foreach(KeyValuePair<String,CDalvidexEvalData> kvp in m_formulas) {
                                if(kvp.Value.Formula.IsTrigger(FieldName)) {
                                    kvp.Value.Invalidate();
                                }
                            }
                        }
                    }
                }

                // This runs even when this particular write changed nothing, so an object that is
                // already dirty re-marks its owner object each time.
                if(m_bDirty && m_bPropagateDirty){
                    if(m_owner.OwnerObject != null) {
                        m_owner.OwnerObject.SetDirty(m_bDirty);
                    }
                }
                
                if(m_bChangesMade) {
                    // Writing the id field also refreshes the cached numeric id, except in
                    // collections keyed by strings.
                    if(FieldName.Equals(IdFieldName,StringComparison.Ordinal)) {
                        if(!this.m_owner.StringKey) {
                            m_lObjectId = CNumberUtils.SafeToLong(Value);
                        }
                    }

                    // An "updates" attribute names a second field that receives a preprocessed
                    // copy of this value; that write re-enters PutItem through SetPropertyValue.
                    strAutoUpdField = this.FieldPropertyValue(FieldName, "updates");
                    if (!CStringUtils.IsEmptyString(strAutoUpdField)) {
                        object Val = PreprocessValue(FieldName, strAutoUpdField, Value);
                        SetPropertyValue(strAutoUpdField, Val);
                    }

                    // If we are loading, don't call this
                    if((!m_bIsLoading)&&(m_owner!=null)) {
                        // Mapped-field restoration and OnChange are skipped while loading; a
                        // failed restoration aborts the write with an exception, after the value
                        // has already been stored.
                        if(((Flags & 4)!=0)) {
                            if(!RestoreMappedFields(FieldName)) {
                                throw new CDalvidexGenericException(-23231,"MainObject::PutItem ha fallado. Ha fallado la actualización de campos mapeados.");
                            }
                        }

                        if((Flags & 1) !=0) {
                            this.OnChange(FieldName);
                        }
                    }
                    // Excluding OBJTIMESTAMP itself stops the timestamp write from recursing
                    // forever. The nested PutItem uses the default flags, so it also runs
                    // validation and OnChange for OBJTIMESTAMP.
                    if(m_bUseTimestamp && (!FieldName.Equals("OBJTIMESTAMP",StringComparison.Ordinal))) {
                        // Mapped fields DO NOT SET THE TIMESTAMP
                        if(!FieldName.StartsWith("MAP_",StringComparison.Ordinal)) {
                            if((!m_bIsLoading) || (m_bIsCloning)) {
                                // Fill time stamp field only if the object is not being loaded from database
                                DateTime dtLocal = DateTime.Now;
                                PutItem("OBJTIMESTAMP",dtLocal);
                            }
                        }
                    }

                    // Set again because the nested OBJTIMESTAMP write cleared m_bChangesMade on
                    // entry.
                    m_bChangesMade = true;
                }
            } catch (CDalvidexGenericException) {
                throw;
            } catch (Exception ex) {
                LoggerManager.DebugLog(GetType(),"DalvidexDataObject::PutItem({0}) failed.",this.ToString());
                throw new CDalvidexGenericException(-10101,"MainObject:::PutItem ha fallado. " + ex.Message);
			} finally {
				System.Threading.Interlocked.Decrement(ref m_nSetValDepth);
				// Only the outermost write evaluates dirty formulas; nested writes from linked
				// fields or the timestamp just accumulate invalidations.
				if(m_nSetValDepth == 0) {
					// Evaluate all dirty formulas
					lock(m_formulaLocker) {
						if (m_formulas != null) {
							foreach(var item in m_formulas) {
								if(item.Value.Dirty) {
									item.Value.Evaluate();
                                }
                            }
						}
					}
				}
			}
        }

        /// <summary>
        /// Returns the stored form of a password. "bcrypt" (in any case) yields a BCrypt hash
        /// string; any other name goes to the hash algorithm of that name and the result is base64
        /// encoded.
        /// </summary>
        private String CalculatePasswordHash(String FieldName,String Source,String HashType) {

            if(HashType.Equals("bcrypt",StringComparison.OrdinalIgnoreCase)) {
                int factor = 12;
                String strFactor = this.FieldPropertyValue(FieldName,"bcrypt-factor");
                if(!CStringUtils.IsEmptyString(strFactor)) {
                    factor = CNumberUtils.SafeToInt(strFactor,12);
                }
                // A "bcrypt-factor" outside 1 to 31, or one that cannot be parsed, falls back to
                // 12.
                if(factor < 1 || factor > 31) {
                    factor = 12;
                }
                return BCrypt.Net.BCrypt.HashPassword(Source,factor);
            } else {

				byte[] HashOut = null;
				// The hash factory comes from CDalvidexFactoryLoader; without one, the call fails
				// with code -245.
				IDalvidexHashFactory hashFactory = CDalvidexFactoryLoader.GetHashFactory();
                if(hashFactory == null) {
                    throw new CDalvidexGenericException(-245,"Could not get hash factory. Missing implementation?");
                }
				IDalvidexHashAlgorithm hashAlgorithm = hashFactory.GetHashAlgorithm(HashType);
				byte[] HashIn = new byte[Source.Length];
				CStringUtils.CopyAsBytes(Source,HashIn,0);
				// An algorithm name the factory does not know gives no hashing at all: the result
				// is base64 of the raw single-byte password, the same as a password field without
				// "hash-type".
				if(hashAlgorithm != null) {
					HashOut = hashAlgorithm.CreateHash(HashIn);
				} else {
					HashOut = HashIn;
				}
				return Convert.ToBase64String(HashOut);
			}
        }

        /// <summary>
        /// Copies values into the fields linked to FieldName from the object that FieldName points
        /// at, then pushes the value into a translation collection named by "xlat". It returns
        /// false only when a DoRestoreMapValues call does; configuration errors throw instead.
        /// </summary>
        private Boolean RestoreMappedFields(String FieldName){
            String strTargCol;
            String strVar;
            String strVal;
            String strMap;
            String strField;
            String KusElement;
            Int64 ID;
            Boolean bForce;
            CDalvidexDataCollection MapCol = null;
            object Val = null;
            object Value = null;
            CDalvidexDataObject ParentObj = null;

            // With "retain" false, an object that was fetched into the mapped collection here is
            // cleared out of that collection again afterwards.
            Boolean bRetain = CStringUtils.ParseBoolValue(FieldPropertyValue(FieldName,"retain"),true);
            Boolean bDelPostProcess = false;
            XmlNodeList lstProps;
			
            // The prop definitions whose "linkedto" names this field are the ones that get
            // refreshed from the mapped object.
            lstProps = m_owner.GetNodeList("prop", "linkedto", FieldName,new XmlNodeList());
            if (lstProps.count() > 0) {
                // Mapeo con colección: mirar si quiere guardar los campos completos 
                //  o sólo el identificador
                strVar = this.FieldPropertyValue(FieldName,Utils.PROP_ATTR_MAPCOL);
                if(!CStringUtils.IsEmptyString(strVar)) {
                    // "##OWNERCOLL##" maps against the collection of this object's owner object.
                    // Without an owner object it uses "default-mapcol", and if that is missing
                    // too, MapCol stays null and the call throws below.
                    if(strVar.Equals("##OWNERCOLL##",StringComparison.Ordinal)) {
                        if(m_owner.OwnerObject != null) {
                            MapCol = m_owner.OwnerObject.OwnerCollection;
                        } else {
                            strVar = FieldPropertyValue(FieldName,"default-mapcol");
                            if(!CStringUtils.IsEmptyString(strVar)) {
                                MapCol = OwnerApp.GetCollection(strVar);
                            } else {
                                MapCol = null;
                            }
                        }
                    }else{
                        MapCol = this.OwnerApp.GetCollection(strVar);	// Collección a mapear
                    }

                    if(MapCol != null) {
                        Value = GetPropertyValue(FieldName); // Not 'this[FieldName]' to avoid recursive problem
                        // An empty reference sets every linked field to null, because
                        // DoRestoreMapValues gets a null source.
                        if (Value == null){
                            return DoRestoreMapValues(MapCol,FieldName,ParentObj);
                        }

                        strField = this.FieldPropertyValue(FieldName,"mapfld"); // Campo a mapear
                        
                        // When the mapped field has no declared type but is the collection's id
                        // field, its type is taken from whether the collection uses string keys.
                        KusElement = MapCol.FieldPropertyValue(strField,"type");
                        if(CStringUtils.IsEmptyString(KusElement)){
                            if(strField.Equals(MapCol.IdFieldName,StringComparison.Ordinal)){
                                KusElement = (MapCol.StringKey) ? "T" : "N";
                            }
                        }

                        // Numeric keys must be positive and string keys must be non-empty;
                        // otherwise the linked fields are cleared. ID -1 records that the key is a
                        // string.
                        if(KusElement.StartsWith("N",StringComparison.Ordinal)){
                            ID = CNumberUtils.SafeToLong(Value);  
                            if(!(ID > 0)) {
                                return DoRestoreMapValues(MapCol,FieldName,ParentObj);
                            }
                        }else{
                            ID = -1;
                            strVar = CStringUtils.SafeToString(Value);
                            if(CStringUtils.IsEmptyString(strVar))
                            {
                                return DoRestoreMapValues(MapCol,FieldName,ParentObj);
                            }

                        }

                        // The owner object is reused as the source when it belongs to the mapped
                        // collection and its key field equals this value, which saves a lookup.
                        // Otherwise ParentObj is reset and the object is fetched below.
                        if((ParentObj = m_owner.OwnerObject) != null) {
                            CDalvidexDataCollection parCol;
                            if((parCol = ParentObj.OwnerCollection) !=null) {
                                if((ParentObj.Name.Equals(MapCol.Name,StringComparison.Ordinal))) {
                                    // Owner collection matches: check for properties
                                    Val = ParentObj.GetPropertyValue(strField);
                                    if (ID != -1){
                                        // The owner's key is narrowed with Convert.ToInt32 before
                                        // it is compared with the Int64 id.
                                        if(!((Int64)Convert.ToInt32(Val)== ID)) {
                                            ParentObj = null;
                                        }
                                    } else {
                                        // String keyed objects
                                        if(!CObjUtils.Equal(Val,Value)) {
                                            ParentObj = null;
                                        }
                                    }
                                } else {
                                    ParentObj = null;
                                }
                            } else {
                                ParentObj = null;
                            }
                        }
                        
                        // Only an object fetched here is a candidate for removal afterwards, and
                        // only when "retain" is false.
                        if(ParentObj == null) {
                            ParentObj = MapCol.GetObject(strField,Value);
                            bDelPostProcess = !bRetain;
                        }
                        if(!DoRestoreMapValues(MapCol,FieldName,ParentObj)){
                            return false;
                        }

                        // Ancestor collections of the owner collection are refreshed from the same
                        // source object, walking up until ParentCollection is null.
                        CDalvidexDataCollection aux = m_owner.ParentCollection;
                        while(aux!=null) {
                            if(!DoRestoreMapValues(aux,FieldName,ParentObj)) {
                                return false;
                            }
                            aux = aux.ParentCollection;
                        }

                    } else {
                        // Reached when a "mapcol" attribute is present but names no collection
                        // that can be found.
                        strVar = 
                            String.Format(   "MainObject::RestoreMappedFields ha fallado. No se puede obtener la colección llamada '{0}'" +
                            " para restaurar los campos enlazados de '{1}'",strVar,FieldName);

                        throw new CDalvidexGenericException(-3200,strVar);
                    }
                }

                // From here on ParentObj is the owner object again, whatever was looked up above.
                // Without an owner object the restore ends successfully.
                if((ParentObj = m_owner.OwnerObject) == null) {
                    if(bDelPostProcess) {
                        MapCol.Clear();
                    }
                    return true;
                }
                // The owner is not asked to refresh its translated values while this object is
                // still being created.
                if(!this.m_bIsCreating) {
                    ParentObj.RestoreTranslatedValues(this,strMap=m_owner.Name,strTargCol = FieldName);
                }
                if(bDelPostProcess) {
                    MapCol.Clear();
                }
            }

            // "xlat" names a contents collection of this object; the value of FieldName is written
            // into the matching object of that collection.
            if(!CStringUtils.IsEmptyString(strMap = this.FieldPropertyValue(FieldName, "xlat"))) {
                if((MapCol = this.Contents(strMap)) != null) {
                    String szCmpField = this.FieldPropertyValue(FieldName,"cmpfield");
                    String szCmpValue = this.FieldPropertyValue(FieldName,"cmpvalue");
                    if(!CStringUtils.IsEmptyString(szCmpField) && !CStringUtils.IsEmptyString(szCmpValue)) {
                        // With "self" for both cmpfield and cmpvalue, the first object of the
                        // contents collection is the target. The collection is loaded only when it
                        // is not full and this object already has a positive id.
                        if(szCmpField.Equals("self",StringComparison.Ordinal) && szCmpValue.Equals("self",StringComparison.Ordinal)) {
                            if(!MapCol.Full) {
                                if(m_lObjectId > 0) {
                                    MapCol.LoadAll();
                                }
                            }
                            ParentObj = MapCol[0];                         
                        } else {
                            // En este caso el objeto enlazado puede o no existir
                            strVar = MapCol.FieldPropertyValue(szCmpField,"type");
                            // Convert the compare value to the type of the compare field
                            Value = GetValueFromString(szCmpValue,strVar);
                            // cmpvalue is converted to the type of cmpfield. A text value written
                            // as 'ABC' loses its quotes, so it compares equal to the stored ABC.
                            if(CObjUtils.IsString(Value)){
                                szCmpValue = (String) Value;
                                if(strVar.Equals("T",StringComparison.Ordinal)){
                                    if(szCmpValue.StartsWith("'",StringComparison.Ordinal) && szCmpValue.EndsWith("'",StringComparison.Ordinal)){
                                        szCmpValue = szCmpValue.Substring(1,szCmpValue.Length - 2);								
                                    }
                                }
                                Value = szCmpValue;
                            }

                            // El problema es que por eficiencia el CDalvidexDataCollection
                            // aunque tenga el "xlat-exist='false'", que implica que no existe
                            // la traducción cargada, no realiza la comprobación de que no
                            // exista en base de datos.
                            // La forma de solucionarlo es forzar el chequeo de no existencia
                            // en base de datos cuando el xlat-exist=false.
                            bForce = m_bXlatExist == false;
                            
                            // The database check is forced when translations are not flagged as
                            // existing, and also whenever this object already has a positive id.
                            if (!bForce){
                                if (m_lObjectId > 0){
                                    bForce = true;
                                }
                            }
                            ParentObj = MapCol.GetObject(szCmpField, Value, true, bForce);
                        }
                        // When no target exists and "create" is true, a new object is created, its
                        // compare field is set to the compare value and it is added to the
                        // collection.
                        if((ParentObj == null)) {
                            strVar = this.FieldPropertyValue(FieldName,"create");
                            if(CStringUtils.ParseBoolValue(strVar,false)) {
                                ParentObj = MapCol.CreateObject();
                                if(ParentObj != null) {
                                    // m_bIsRestoring makes RestoreTranslatedValues on this object
                                    // return at once if it is reached while the compare field is
                                    // being written.
                                    m_bIsRestoring = true;
                                    if(!szCmpField.Equals("self",StringComparison.Ordinal)) {
                                        ParentObj.SetPropertyValue(szCmpField,Value);
                                    }
                                    m_bIsRestoring = false;
                                    MapCol.AddItem(ParentObj);
                                } else {
                                    // The exception message shows the field's current value,
                                    // formatted by DevelopObjectValue.
                                    String fldNam = FieldName;
                                    Val = this[fldNam];
                                    strVal = DevelopObjectValue(Val,true);
                                    strVar = String.Format("MainObject::RestoreMappedFields ha fallado. Campo: {0} Valor: {1}",fldNam,strVal);
                                    throw new CDalvidexGenericException(-9000,strVar);
                                }
                            }
                        }

                        if(ParentObj != null) {
                            // Identify target field
                            strVar = FieldName;
                            // The target object must name a "targetfield" and actually have that
                            // field; errors -8888 and -8889 stop the write otherwise.
                            if(CStringUtils.IsEmptyString(strVal = this.FieldPropertyValue(strVar,"targetfield"))) {
                                strVar = String.Format("MainObject::RestoreMappedFields ha fallado. El campo '{0}' no tiene 'targetfield' o su valor es incorrecto.",strVal);
                                throw new CDalvidexGenericException(-8888,strVar);
                            }
                            if(!ParentObj.FieldExists(strVal)){
                                strVar = String.Format("CXOneDataObject::DevelopXlatProperties ha fallado. El campo '{0}' no existe.",strVal);
                                throw new CDalvidexGenericException(-8889,strVar);
                            }

                            String szCompVal = this.FieldPropertyValue(strVar,"cmpfield");
                    	    
                            // The value is read back through the indexer, so it is the converted
                            // and stored form, not the raw argument.
                            object wrkVal = this[strVar];
                            ParentObj[strVal] = wrkVal;
                            // When the target field is also the compare field, the target's key
                            // has changed, so the translation actions that depend on it are rerun.
                            if(strVal.Equals(szCompVal, StringComparison.Ordinal)) {
                                RestoreTranslatedValues(ParentObj,strVar = this.FieldPropertyValue(strVar,"xlat"),strVal);
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the "xlatrefresh" actions configured on the owner collection. Each action whose
        /// "changefld" equals TargetField, and whose compare condition holds on Source, copies
        /// Source's "sourcefld" into this object's "targetfld". Always returns true.
        /// </summary>
        private Boolean RestoreTranslatedValues(CDalvidexDataObject Source,String Collection,String TargetField) {

            const String XLATREFRESH               = "xlatrefresh";
            const String ACTION_COLL               = "action";
            const String ACTION_CHANGEFLD          = "changefld";
            const String ACTION_TARGETFLD          = "targetfld";
            const String ACTION_SOURCEFLD          = "sourcefld";

            // A null source, or a restore already in progress on this object, ends the call
            // without doing anything.
            if(Source == null || this.m_bIsRestoring) {
                return true;
            }
            XmlNode node = m_owner.GetNode(XLATREFRESH);
            if(node == null) {
                return true;
            }

            XmlNode xlataction;
            XmlNodeList acciones;
            String szCampoOrigen;
            String szCampoDestino, szCampoActual;
            object ValorDestino, ValorOrigen, ValorCadena;
            Boolean cumplir;
            
            // Actions are grouped by contents name, so every contents entry built from the given
            // source collection is checked in turn.
            XmlNodeList contents = m_owner.GetNodeList("contents","src",Collection,new XmlNodeList());
            foreach (XmlNode coll in contents) {
                String CollName = coll.getAttrValue(Utils.PROP_ATTR_NAME);
                acciones = node.SelectNodes(ACTION_COLL,Utils.COLL_COLL,CollName,new XmlNodeList());
                foreach (XmlNode accion in acciones) {
                    szCampoOrigen = accion.getAttrValue(ACTION_CHANGEFLD);
                    // Actions triggered by other fields are skipped.
                    if(!szCampoOrigen.Equals(TargetField,StringComparison.Ordinal)) {
                        continue;	// No trata los atributos de esta acción
                    }
                    szCampoDestino = accion.getAttrValue(ACTION_TARGETFLD);
                    xlataction = m_owner.GetNode("prop",Utils.PROP_ATTR_NAME,szCampoDestino); // Obtenemos los atributos de la acción en htOP
                    // The prop definition of the target field supplies the compare field; a target
                    // without "cmpfield" is never updated.
                    szCampoActual = xlataction.getAttrValue("cmpfield");
                    if(String.IsNullOrEmpty(szCampoActual)) {
                        continue;
                    }
                    
					// "self" makes the action unconditional.
					if(szCampoActual.Equals("self",StringComparison.Ordinal)) {
						cumplir = true;
					} else {
                        szCampoOrigen = xlataction.getAttrValue("cmpvalue");
                        String tipoDato = Source.FieldPropertyValue(szCampoActual,"type");
                        ValorDestino = GetValueFromString(szCampoOrigen,tipoDato);
                        if(CObjUtils.IsString(ValorDestino)){
                            szCampoOrigen = (String) ValorDestino;
                            // A quoted compare value loses its quotes, and '' becomes the empty
                            // string.
                            if(szCampoOrigen[0] == '\'' && szCampoOrigen[szCampoOrigen.Length-1] == '\''){
                                if(szCampoOrigen.Length > 2) {
                                    szCampoOrigen = szCampoOrigen.Substring(1,szCampoOrigen.Length-2);
                                } else {
                                    szCampoOrigen = "";
                                }
                            }
                            ValorDestino = szCampoOrigen;
                        }

                        // Cast to minor numeric type
                        ValorOrigen = Source.GetPropertyValue(szCampoActual);
                        // Byte values become Int32, and Single or Decimal values become Double,
                        // before the comparison, so that a Byte 3 can match a compare value of 3.
                        // A null value stays null.
                        switch(ValorOrigen == null ? "" : ValorOrigen.GetType().Name.ToLower()) {
                            case "int":
                            case "byte":
                                ValorOrigen = Convert.ToInt32(ValorOrigen);
                                break;
                            case "single":
                            case "decimal":
                                ValorOrigen = Convert.ToDouble(ValorOrigen);
                                break;
                        }
                        cumplir = CObjUtils.Equal(ValorDestino, ValorOrigen);
                        
					}
                    // Source is known to be non-null here because of the check at the top, so the
                    // copied value is Source[sourcefld].
                    if(cumplir) {
                        szCampoActual = accion.getAttrValue(ACTION_SOURCEFLD);
                        if(Source != null) {
                            ValorCadena = Source[szCampoActual];
                        } else {
                            ValorCadena = null;
                        }
                        this[szCampoDestino] = ValorCadena;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// For each prop linked to FieldName, copies Source's "linkedfield" into that prop through
        /// the indexer, or null when Source is null. A linked field that Source lacks is skipped
        /// and the old value is kept. Always returns true.
        /// </summary>
        private Boolean DoRestoreMapValues(CDalvidexDataCollection Collection,String FieldName,CDalvidexDataObject Source)
        {
            String strBit;
            String strField;
            String strVar;
            XmlNodeList lstProps;
            object Val;
            bool bDoIt = true;
            
            lstProps = m_owner.GetNodeList("prop", "linkedto", FieldName, new XmlNodeList());
            foreach (XmlNode col in lstProps) {
                // Props that carry a "bit" attribute are skipped here, because their value lives
                // inside another field.
                if(!CStringUtils.IsEmptyString(strBit = col.getAttrValue("bit"))) {
                    // Bitmapped properties are updated in a different way
                    continue; 
                }
                strField = col.getAttrValue(Utils.PROP_ATTR_NAME);
                strVar = col.getAttrValue("linkedfield");   // Campo mapeado

                if(Source  != null) {
                    if (!Source.FieldExists(strVar)) {
                        strBit = String.Format("Obj({0})::DoRestoreMapValues ha fallado. No se puede encontrar el campo enlazado '{1}' para restaurar el campo '{2}'",
                                                           OwnerCollection.Name,strVar,strField);
                        continue;
                    }
                    Val = Source[strVar];
                }else{
                    Val = null;
                }
                if(bDoIt) {
                    this[strField] = Val;	// Actualiza el campo con el valor del campo enlazado
                }
            } 
            return true;
        }

        /// <summary>
        /// Expands an account number written as first part, dot, last part to a fixed width by
        /// inserting zeros. With 8 digits, "12.345" becomes "12" + "000" + "345" = "12000345".
        /// Input without a dot comes back trimmed but otherwise unchanged.
        /// </summary>
        private String FormatAcc(String Value) {
            int forId;
            int len;
            String Res;
            String KusVal;
            String KusVal2;
            Int32 nLen;
            const int kKusDefAccountNumDigits = 8;
            int nAccNumDigits = kKusDefAccountNumDigits;

            Value = Value.Trim();
            Res = Value;

            // The width is the first positive value among the company's MAP_N5 down to MAP_N1, and
            // 8 when none is set or there is no company.
            CDalvidexDataObject Obj = (CDalvidexDataObject)this.OwnerApp.Company;
            if (Obj != null) {
                // Look for a specific account number length in the company fields
                for (int i=5; i>0; i--){
                    KusVal = String.Format("MAP_N{0}",i);
                    object value = Obj.GetPropertyValue(KusVal);

                    if(value == null) {
                        nLen = 0;
                    } else {
                        nLen = (Int32)CNumberUtils.SafeToLong(value);
                    }
                    if (nLen > 0){
                        nAccNumDigits = nLen;
						break;
                    }
                }                
            }

			len = Value.Length;
            forId = Value.IndexOf('.');
            if(forId != -1) {
                // Account number exists -> Has format: '0999.234234,78'
                KusVal = Value.Substring(0, forId);
                KusVal2 = Value.Substring(forId + 1, len - forId - 1);
                Res = KusVal;   // Almacena el primer número
                // If the two parts together already reach the width, no zeros are added and the
                // dot is simply dropped.
                nAccNumDigits -= ((KusVal.Length)+(KusVal2.Length));
                for(int i=0;i<nAccNumDigits;i++) {
                    Res += "0";
                }
                Res += KusVal2;   // Añade hasta el segundo número
            }
            return Res;
        }

        /// <summary>
        /// Brings a 23-character dashed number (4-4-2-10) or a 20-digit number into the
        /// 22-character form with "#" separators, and recomputes positions 9 to 10 when they read
        /// "XX" or when Force is set.
        /// </summary>
        private String AdjustAccNumber(String Value,Boolean Force) {
            // A 22-character value without XX is taken as already in final form and returned
            // untouched.
            if(Value.Length == 22 && !Value.Contains("xx") && !Value.Contains("XX")) {
                return Value;
            }
            String szValue = Value;
            // "1234-5678-XX-0123456789" becomes "12345678#XX#0123456789". Twenty plain characters
            // without dashes are split 8/2/10 the same way. Other inputs pass through unchanged.
            if(szValue.Length == 23 && szValue[4] == '-' && szValue[9] == '-' && szValue[12] == '-') {
                szValue = String.Format("{0}{1}#{2}#{3}",Value.Left(4),Value.Substring(5,4),Value.Substring(10,2),Value.Substring(13,10));
            } else if(szValue.Length == 20 && !szValue.Contains("-")) {
                szValue = String.Format("{0}#{1}#{2}",Value.Left(8),Value.Substring(8,2),Value.Substring(10,10));
            }
            // Keeps the first 9 characters ("12345678#") and the last 11 ("#0123456789") and puts
            // the two computed characters between them.
            if(szValue.Length == 22) {
                if(szValue.Substring(9,2).Equals("XX",StringComparison.OrdinalIgnoreCase) || Force) {
                    szValue = szValue.Left(9) + GenerateAccDigits(szValue) + szValue.Right(11);
                }
            }
            return szValue;
        }

        /// <summary>
        /// Computes a two-character string from a 20-digit number. Digits 1 to 8 are weighted by
        /// the first table and digits 11 to 20 by the second; digits 9 and 10 are ignored, so "XX"
        /// there is harmless. Returns null when the input does not have 20 characters once
        /// separators are removed.
        /// </summary>
        private String GenerateAccDigits(String Source) {
            int result = 0, sum = 0;
            int valor;
            String accDigits = null;

            int[] coeficientes = new int[] { 4, 8, 5, 10, 9, 7, 3, 6 };
            int[] coeficientes1 = new int[] { 1, 2, 4, 8, 5, 10, 9, 7, 3, 6 };

            // "#" and "-" separators are removed so that both the 22-character and the dashed
            // forms reduce to 20 characters.
            if(Source.Contains("#")){
                Source = Source.Replace("#","");
            }
            if(Source.Contains("-")) {
                Source = Source.Replace("-","");
            }

            if (Source.Length == 20)
            {
                for (valor = 0; valor < 10; valor++)
                {
                    if (valor < 8)
                        result += Convert.ToInt32(Source.Substring(valor, 1)) * coeficientes[valor];
                    // Each position is parsed as a single digit; a non-digit throws, and PutItem
                    // wraps that exception as code -10101.
                    sum += Convert.ToInt32(Source.Substring(valor + 10, 1)) * coeficientes1[valor];
                }

                // Each weighted sum is reduced modulo 11 and subtracted from 11, with 11 mapped to
                // 0 and 10 to 1. A sum of 22 gives 0 and a sum of 23 gives 10, which becomes 1.
                result = 11 - (result % 11);
                result = result == 11 ? 0 : result == 10 ? 1 : result;

                sum = 11 - (sum % 11);
                sum = sum == 11 ? 0 : sum == 10 ? 1 : sum;

                accDigits = result + "" + sum;
			}
            return accDigits;
        }

        /// <summary>
        /// The default form recomputes the two characters only when they read "XX".
        /// </summary>
        private String AdjustAccNumber(String Value) {
            return AdjustAccNumber(Value,false);
        }

        /// <summary>
        /// Rewrites "nnnnnnnn#xx#nnnnnnnnnn" or 20 bare characters as "nnnn-nnnn-xx-nnnnnnnnnn".
        /// Anything else is returned as given.
        /// </summary>
        private String FormatCCC(String Value) {
            String szValue = Value;
            // Formato de entrada: nnnnnnnn#xx#nnnnnnnnnn
            if(Value.Length >= 22 && Value.Substring(8,1).Equals("#",StringComparison.Ordinal) && Value.Substring(11,1).Equals("#",StringComparison.Ordinal)) {
                szValue = String.Format("{0}-{1}-{2}-{3}",Value.Left(4),Value.Substring(4,4),Value.Substring(9,2),Value.Substring(12,10));
            } else if(Value.Length == 20 && !Value.Contains("#") && !Value.Contains("-")) {
                // Formato de entrada: nnnnnnnnnnnnnnnnnnnn
                szValue = String.Format("{0}-{1}-{2}-{3}",Value.Left(4),Value.Substring(4,4),Value.Substring(8,2),Value.Right(10));
            } 
            // Formato de salida: nnnn-nnnn-xx-nnnnnnnnnn
            return szValue;
        }

        // For dates between 01/1950 and 12/2049
        private String AdjustMonthYear(String Value) {
            if(CStringUtils.IsEmptyString(Value)) {
                return Value;
            }
            int Año;
            String szFecha;
            // Four characters MMYY become MM/yyyy, with years under 50 in the 2000s ("0324" gives
            // "03/2024" and "0387" gives "03/1987"). Six characters MMYYYY only gain the slash,
            // and two characters MM get the current year. Other lengths are returned unchanged.
            if(Value.Length == 4 ) {
                Año = Convert.ToInt32(Value.Substring(2, 2));
                Año = (Año < 50) ? Año + 2000 : (Año < 100) ? Año + 1900 : Año;
                szFecha = String.Format("{0}/{1}", Value.Substring(0, 2), Año);
                return szFecha;
            } else if(Value.Length == 6) {
                szFecha = String.Format("{0}/{1}",Value.Substring(0,2),Value.Substring(2,4));
                return szFecha;
            } else if(Value.Length == 2) {
                DateTime dtAhora = DateTime.Now;
                szFecha = String.Format("{0}/{1}",Value,dtAhora.Year);
                return szFecha;
            }
            return Value;
        }

        // For dates between 01/1950 and 12/2049
        private String AdjustDate(String Value) {
            // Empty input is returned as is.
            if(CStringUtils.IsEmptyString(Value)) {
                return Value;
            }
            String szFecha;
            int len;
            int i1, i2;
            int Año;
            len = Value.Length;
            // Only text with exactly two slashes is converted; anything else is stored exactly as
            // typed.
            if(2 != (i1 = CStringUtils.CountChars(Value,'/'))) {
                return Value;
            } else {
                i1 = Value.IndexOf("/",StringComparison.Ordinal);
                i2 = Value.IndexOf("/", i1 + 1,StringComparison.Ordinal);
                Año = Convert.ToInt32(Value.Substring(i2 + 1, len - i2 - 1));
                Año = (Año < 50) ? Año + 2000 : (Año < 100) ? Año + 1900 : Año;
                // The parts are read as day/month/year and written as yyyyMMdd, so "5/3/24"
                // becomes "20240305". Two-digit years below 50 fall in the 2000s. A non-numeric
                // part throws.
                szFecha = String.Format("{0:0000}{1:00}{2:00}", Año, Convert.ToInt32(Value.Substring(i1 + 1, i2 - i1 - 1)), Convert.ToInt32(Value.Substring(0, i1)));
                return szFecha;
            }
        }

        /// <summary>
        /// Stores a 0/1 value as one bit of the field named by "linkedto", at the position given by
        /// "bit", and then raises OnChange for the bit field whatever the flags were.
        /// </summary>
        private void PutBitmappedProperty(String FieldName,Object Value) {

            object OldValue;
            String strAutoUpdField;
            String strBit;
            String presfat;
            String szTemp;
            Int64 nMask;
            Int32 nNewBit;
            Int64 nBit;
            Int32 len;
            Boolean bResume;
            Boolean bOk = true;

            // A failed validation returns without writing, whether or not it asks to resume.
            presfat = FieldPropertyValue(FieldName,"validate");
            if(CStringUtils.ParseBoolValue(presfat,false)) {
                bResume = false;
                if(!ValidateFieldValue(FieldName,ref Value,ref bResume)) {
                    if(!bResume) {
                        return;
                    }else {
                        bOk = false;
                    }
                }
            }
            if(!bOk){
                return;
            }

            // A bit field without both "linkedto" and "bit" is silently ignored.
            if(CStringUtils.IsEmptyString(strAutoUpdField = FieldPropertyValue(FieldName,"linkedto"))) {
                return;
            }
            if(CStringUtils.IsEmptyString(strBit = FieldPropertyValue(FieldName,"bit"))) {
                return;
            }
            nBit = Convert.ToInt32(strBit);

            OldValue = GetPropertyValue(strAutoUpdField);

            // A string holder is a row of '0'/'1' characters, with bit 0 as the rightmost
            // character.
            if(CObjUtils.IsString(OldValue)) {
                presfat = (String)OldValue;
                len = presfat.Length;
                // If the string is too short for the bit, nBit+1 zeros are prepended. For example
                // "101" with bit 5 becomes "000000101", and character 9-5-1 = 3 is then set.
                if(nBit > (len - 1) || len == 0) {
                    szTemp = "";
                    for(Int32 i = 0; i < nBit + 1; i++) {
                        szTemp += "0";
                    }
                    presfat = (szTemp) + (presfat);
                    len = presfat.Length;
                }
                nNewBit = (Int32)CNumberUtils.SafeToLong(Value);

                char[] chars = presfat.ToCharArray();
                // Any non-zero value sets the character to '1'; zero sets it to '0'.
                chars[len - nBit - 1] = (nNewBit != 0) ? '1' : '0';
                presfat = new String(chars);

                OldValue = presfat;
            } else {
                // A numeric holder is updated as a mask: with an old value of 5 (binary 101),
                // setting bit 1 to 1 gives 7, and clearing bit 0 gives 4.
                nMask = CNumberUtils.SafeToLong(OldValue);
                nNewBit = (Int32)CNumberUtils.SafeToLong(Value);

                Int64 nTemp = 1 << (Int32)nBit;
                nMask &= ~nTemp;
                if(nNewBit != 0) {
                    nMask |= nTemp;
                }
                OldValue = nMask;
            }

            // The holder field is written through SetPropertyValue, so its own change handling
            // runs as well.
            SetPropertyValue(strAutoUpdField,OldValue);
            this.OnChange(FieldName);

        }

        /// <summary>
        /// Expands macros in a mask: ##FLD_ field macros, ##NONULL_name## flags, ##OWN_ owner
        /// macros, and finally ##VAL## with the given value.
        /// </summary>
        private String ProcessMask(String Mask,Object Value) {
            const String NONULLVL = "##NONULL_";
            const String END_NONULLVL = "##";

            // Field macros are expanded first, so their results can themselves contain ##NONULL_
            // commands.
            if(Mask.Contains("##FLD_")) {
                Mask = ReplaceFieldValueMacros(Mask,"##FLD_",false);
            }
            int lastPosCommand = Mask.IndexOf(NONULLVL,StringComparison.Ordinal);
            int posFin;
            String cmdSource;
            object strVal;
            String storage = null;
            // Each "##NONULL_QTY##" becomes "1" when QTY converts to a non-zero long and "0"
            // otherwise; "A##NONULL_QTY##B" with QTY = 3 gives "A1B". A command without a closing
            // ## ends the loop and is left in place.
            while(lastPosCommand != -1) {
                posFin = Mask.IndexOf(END_NONULLVL,lastPosCommand + 1,StringComparison.Ordinal);
                if(posFin == -1){                   
                    break;
                }
                storage = Mask.Substring(lastPosCommand + NONULLVL.Length,posFin - (lastPosCommand + NONULLVL.Length));
                strVal = GetPropertyValue(storage);
                if(CNumberUtils.SafeToLong(strVal) != 0) {
                    storage = "1";
                } else {
                    storage = "0";
                }
                // Replace swaps every copy of the same command, and the search restarts from the
                // beginning, so the loop ends once no commands remain.
                Mask = Mask.Replace((cmdSource = Mask.Substring(lastPosCommand,(posFin + 2) - lastPosCommand)),storage);
                lastPosCommand = Mask.IndexOf(NONULLVL,StringComparison.Ordinal);
            }

            // Owner macros are only expanded when an owner object exists; otherwise they stay in
            // the text.
            if(m_owner.OwnerObject != null) {
                if(Mask.Contains("##OWN_")) {
                    Mask = ReplaceFieldValueMacros(Mask,"##OWN_",false);
                }
            }

            // A quoted formatted value loses its outer quotes before it replaces ##VAL##.
            storage = DevelopObjectValue(Value,true);
            if(storage.StartsWith("'",StringComparison.Ordinal)) {
                storage = (storage.Substring(1,storage.Length-2));
            }
            Mask = Mask.Replace("##VAL##",storage);
            return Mask;

        }

        /// <summary>
        /// Rebuilds the contents collections of this object: each "contents" definition becomes a
        /// named clone of its source collection, with the configured filter, sort and "xlat-exist"
        /// flag.
        /// </summary>
        private Boolean LoadContents() {

            const String PROP_CONTENTS_FILTER   = "filter";
            const String PROP_CONTENTS_SORT     = "sort";
            const String PROP_CONTENTS_XLAT     = "xlat-exist";

            XmlNodeList lstContents = null;
            try {
                // The dictionary is created once and then emptied, so a reload does not keep
                // clones from an earlier load.
                if(m_lstContents == null) {
                    m_lstContents = new Dictionary<string, CDalvidexDataCollection>();
                }

                m_lstContents.Clear();

				String szColl;
				CDalvidexDataCollection Cl;
                CDalvidexDataCollection MainCol;
                CDalvidexDataCollection aux = m_owner;
                // The definitions come from the nearest collection, starting at the owner and
                // walking up the ParentCollection chain, that has any "contents" nodes.
                while(aux != null) {
                    lstContents = aux.GetNodeList("contents", new XmlNodeList());
                    aux = aux.ParentCollection;
                    if(lstContents.Count > 0) {
                        break;
                    }
                }

                // Null only when there is no owner collection. If no collection in the chain has
                // contents, the list is empty and the call still succeeds with no collections.
                if(lstContents==null) {
                    return false;
                }

                foreach (XmlNode cont in lstContents) {
                    // A "src" that names no collection fails with -9191, and a clone that cannot
                    // be made fails with -9192.
                    if((MainCol = this.OwnerApp.GetCollection(szColl = cont.getAttrValue("src"))) == null) {
                        throw new CDalvidexGenericException(-9191,"MainObject::CreateObjectData ha fallado. No se encuentra la colección llamada "+
                            "'" + szColl + "' para crear el contents '" + cont.getAttrValue(Utils.PROP_ATTR_NAME) + "'");
                    }
					String cloneName = cont.getAttrValue(Utils.PROP_ATTR_NAME);
					if((Cl = MainCol.CreateClone(cloneName)) == null) {
                        throw new CDalvidexGenericException(-9192,"MainObject::CreateObjectData ha fallado. No se puede clonar la colección '" + szColl + "'");
                    }
                    String filter = cont.getAttrValue(PROP_CONTENTS_FILTER);
					Cl.LinkFilter = filter;
					AddContentsColl(cloneName,Cl);
                    // "xlat-exist" defaults to true; RestoreMappedFields forces a database check
                    // when it is false.
                    Cl.XlatExist = CStringUtils.ParseBoolValue(cont.getAttrValue(PROP_CONTENTS_XLAT),true);

                    if (!CStringUtils.IsEmptyString(filter = cont.getAttrValue(PROP_CONTENTS_SORT)))
                    {
                        Cl.Sort = filter;
                    }
                }

                // m_bContentsLoaded is set only after every contents entry has been built.
                return m_bContentsLoaded = true;
            } catch(CDalvidexGenericException) {
                throw;
            } catch(Exception ex) {
                throw new CDalvidexGenericException(-10131,"CDalvidexDataCollection::CreateObjectData ha fallado. " + ex.Message);
            }
        }

        /// <summary>
        /// A field with protect="true" is stored protected as the "X" fields are: its text, padded
        /// to the field's size, as base64 of its single-byte characters. UnprotectString gives the
        /// text back without the padding.
        /// </summary>
        private static string ProtectString(string Value, long Size)
        {
            // Null is treated as empty, and PadRight never shortens, so text longer than Size is
            // encoded whole.
            string strValue = (Value ?? string.Empty).PadRight((int)Size);
            byte[] buffer = new byte[strValue.Length];
            CStringUtils.CopyAsBytes(strValue, buffer, 0);
            return Convert.ToBase64String(buffer);
        }

        internal static string UnprotectString(string Value, string Protect)
        {
            // Empty input is returned unchanged. Any other value must be valid base64, and
            // trailing spaces are trimmed from the decoded text.
            if (CStringUtils.IsEmptyString(Value)) return Value;
            return CStringUtils.ReadFromBytes(Convert.FromBase64String(Value)).TrimEnd(' ');
        }
    }
}
