/*
 * Wraps the key-value dictionary parsed from a printer info reply and exposes fixed keys as typed
 * properties.
 */
using System;
using System.Collections.Generic;

namespace SylaVex.Sdk.Reports
{
  public class PrinterInfo
  {
    Dictionary<String, String> _rawInfo;
    public Dictionary<String, String> RawInfo
    {
      set
      {
        _rawInfo = value;
      }
      get
      {
        return _rawInfo;
      }
    }

    public String Model
    {
      get
      {
        return _rawInfo["model"];
      }
    }

    public String SerialNumber
    {
      get
      {
        return _rawInfo["serialNumber"];
      }
    }

    public String FirmwareVersion
    {
      get
      {
        return _rawInfo["version"];
      }
    }

    public String FirmwarePartNumber
    {
      get
      {
        return _rawInfo["partNumber"];
      }
    }

    public String PrintheadResolution
    {
      get
      {
        return _rawInfo["hres"];
      }
    }

    public Boolean HasOdvOption
    {
      get
      {
        // True only when the value is exactly present; each getter indexes RawInfo directly, so a
        // missing key throws KeyNotFoundException and an unset RawInfo throws
        // NullReferenceException.
        return _rawInfo["ODV"].Equals("present");
      }
    }

    public Boolean HasRfidOption
    {
      get
      {
        return _rawInfo["RFID"].Equals("present");
      }
    }

    public Boolean HasClockOption
    {
      get
      {
        return _rawInfo["CLOCK"].Equals("present");
      }
    }
  }
}
