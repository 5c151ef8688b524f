/*
 * Reads an RFID result from a raw key-value dictionary; version 1 reports use a fixed layout,
 * taking data from epc, typed EPC and always counted as a write.
 */
using System;
using System.Collections.Generic;

namespace SylaVex.Sdk.Reports
{
  public class RfidReport
  {
    Dictionary<String, String> _rawReport;

    public Boolean Failed
    {
      get
      {
        // Any failure value other than exactly false counts as failed, including a differently
        // cased one.
        return ( _rawReport["failure"].Equals("false") ? false : true);
      }
    }
    public String Data
    {
      get
      {
        if( _rawReport["version"].Equals("1"))
          return _rawReport["epc"];
        else
          return _rawReport["data"];
      }
    }
    public RfidDataType DataType
    {
      get
      {
        if( _rawReport["version"].Equals("1"))
          return RfidDataType.EPC;
        else
          switch( _rawReport["fieldType"])
          {
            case "EPC":
              return RfidDataType.EPC;
            case "USR":
              return RfidDataType.USR;
            case "TID":
              return RfidDataType.TID;
          }
        // fieldType values other than EPC, USR or TID give UNKNOWN; as in the other getters, a
        // missing key throws KeyNotFoundException.
        return RfidDataType.UNKNOWN;
      }
    }
    public Boolean IsWriteOperation
    {
      get
      {
        if (_rawReport["version"].Equals("1"))
          return true;
        else
          return _rawReport["operation"].Equals("write");
      }
    }
    public Dictionary<String, String> RawReport
    {
      set
      {
        _rawReport = value;
      }
      get
      {
        return _rawReport;
      }
    }
    public enum RfidDataType { EPC, USR, TID, UNKNOWN };
  }
}
