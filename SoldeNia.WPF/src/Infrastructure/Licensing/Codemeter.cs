/*
 * Queries CodeMeter containers through one access handle, opened in the constructor and held in
 * hCmSE. Every query reuses that handle, and ReleaseHandle closes it. Containers are matched to
 * the API's box records by a mask-serial string, and firm codes are searched only among the four
 * entries in FirmCodes. GetContainers reopens the handle after a release; the other queries only
 * check it and never reopen it. Both licence lookups skip boxes whose serial number appears in
 * FSBs.
 */
using CodeMeter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SoldeNia.WPF.Infrastructure.Licensing;

public record Codemeter
{
    private readonly Api CmApi;
    /// <summary>
    /// Apart from 0, this is the only firm code GetProgrammableCmActContainer accepts.
    /// </summary>
    private readonly UInt32 cmActFirmCode = 6001885;
    private CmAccess CmAcc;
    /// <summary>
    /// Box serial numbers that both GetLicenses overloads pass over; no other query consults this
    /// list.
    /// </summary>
    private IEnumerable<UInt32> FSBs = [1361575, 5351945, 5382852];
    private HCMSysEntry hCmSE;
    /// <summary>
    /// The only firm codes used by GetFirmCode, GetFirmCodes and the one-argument GetProductCodes.
    /// A box holding entries only under other firm codes reports firm code 0 and no product codes
    /// there.
    /// </summary>
    private Dictionary<UInt32, String> FirmCodes = new();

    public Codemeter()
    {
        CmApi = new Api();
        // Kept in a field so that CreateHandle and ConsoleDump reopen access with the same
        // options.
        CmAcc = new CmAccess { Ctrl = CmAccess.Option.UseProgServer | CmAccess.Option.UseTimeOut };

        try
        {
            // A failure here propagates out of the constructor, so the FirmCodes entries below are
            // never added and no instance is returned.
            CreateHandle();
        }
        catch
        {
            throw;
        }
        // Lookups walk these entries in dictionary order, and GetFirmCode stops at the first one
        // with an entry on the box. A box holding entries under several firm codes therefore
        // reports only one of them.
        FirmCodes.Add(101711, "SoldeNia Imaging Legacy (DVR v6 and Earlier)");
        FirmCodes.Add(6001885, "SoldeNia Imaging");
        FirmCodes.Add(10, "Testing Firm (Legacy)");
        FirmCodes.Add(6000010, "Testing Firm");
    }

    /// <summary>
    /// Whether the CodeMeter runtime answered: access gave a handle.
    /// </summary>
    public bool IsRuntimeReachable => hCmSE != null;

    public void CreateHandle()
    {
        try
        {
            // The returned handle is stored for every later query in this class.
            hCmSE = CmApi.CmAccess(default(CmAccessOption), CmAcc);
        }
        catch
        {
            throw;
        }
    }

    public IEnumerable<Container> GetContainers()
    {
        if (hCmSE == null)
        {
            try
            {
                CreateHandle();
            }
            catch
            {
                // IGNORE
            }
        }

        // Select is lazy, so each container's FirmCode is resolved during enumeration, with
        // further API calls per box. Without a handle the result is an empty sequence.
        return hCmSE != null
            ? CmApi.CmGetBoxes(hCmSE, CmGetBoxesOption.cmGDirect).Select(b => new Container(b) { FirmCode = GetFirmCode(b) })
            : [];
    }

    public Container GetProgrammableCmActContainer()
    {
        // Only CmAct containers are tried, and the first that qualifies is returned. Firm code 0
        // means no entry was found under any listed firm code, so an empty CmAct container also
        // qualifies.
        foreach (Container container in GetContainers().Where(c => c.IsCmAct))
        {
            UInt32 firmCode = GetFirmCode(container);

            if (firmCode == cmActFirmCode || firmCode == 0)
            {
                return container;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns 0 when the container matches no box or carries none of the listed firm codes.
    /// </summary>
    public UInt32 GetFirmCode(Container container)
    {
        var box = GetBoxInfo(container);
        return GetFirmCode(box);
    }

    /// <summary>
    /// GetFirmCodes yields once per matching entry, so a firm code can appear more than once here.
    /// </summary>
    public IEnumerable<UInt32> GetFirmCodes(Container container)
    {
        var box = GetBoxInfo(container);
        return GetFirmCodes(box);
    }

    /// <summary>
    /// Gets the product codes from a container, first checking the container property or defaulting to 0 if that does not exist
    /// </summary>
    public IEnumerable<UInt32> GetProductCodes(Container container)
    {
        var box = GetBoxInfo(container);

        if (box == null)
        {
            yield return 0;
            yield break;
        }

        foreach (var firm in FirmCodes)
        {
            // Yields one product code per matching entry for every listed firm code, so repeated
            // product codes are kept.
            foreach (var item in CmApi.CmGetBoxContents2(hCmSE, CmGetBoxContentsOption.cmGPartitionData, firm.Key, box))
            {
                if (item != null && item.FirmCode == firm.Key)
                {
                    yield return item.ProductCode;
                }
            }
        }
    }

    public IEnumerable<UInt32> GetProductCodes(Container container, UInt32 firmCode)
    {
        var box = GetBoxInfo(container);

        if (box == null)
        {
            yield return 0;
            yield break;
        }

        // Unlike the one-argument overload, the firm code comes from the caller and need not be in
        // FirmCodes.
        foreach (var item in CmApi.CmGetBoxContents2(hCmSE, CmGetBoxContentsOption.cmGPartitionData, firmCode, box))
        {
            if (item != null && item.FirmCode == firmCode)
            {
                yield return item.ProductCode;
            }
        }
    }

    /// <summary>
    /// Searches every box rather than one container. Each entry matching both codes becomes a
    /// License, so several boxes or entries produce several results.
    /// </summary>
    public IEnumerable<License> GetLicenses(UInt32 firmCode, UInt32 productCode)
    {
        CmBoxInfo[] boxes = null;

        if (hCmSE != null)
        {
            boxes = CmApi.CmGetBoxes(hCmSE);
        }

        if (hCmSE != null && boxes != null)
        {
            foreach (var box in boxes)
            {
                // Null records and boxes listed in FSBs are passed over before their contents are
                // read.
                if (box != null && !FSBs.Contains(box.SerialNumber))
                {
                    foreach (var item in CmApi.CmGetBoxContents2(hCmSE, CmGetBoxContentsOption.cmGPartitionData, firmCode, box))
                    {
                        if (item != null && item.FirmCode == firmCode && item.ProductCode == productCode)
                        {
                            yield return new License(item);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Works like the overload above but keeps only boxes for which container.IsBox returns true.
    /// </summary>
    public IEnumerable<License> GetLicenses(Container container, UInt32 firmCode, UInt32 productCode)
    {
        if (hCmSE == null)
        {
            yield return null;
            yield break;
        }

        foreach (var box in CmApi.CmGetBoxes(hCmSE))
        {
            if (box != null && !FSBs.Contains(box.SerialNumber))
            {
                if (container.IsBox(box))
                {
                    foreach (var item in CmApi.CmGetBoxContents2(hCmSE, CmGetBoxContentsOption.cmGPartitionData, firmCode, box))
                    {
                        if (item != null && item.FirmCode == firmCode && item.ProductCode == productCode)
                        {
                            yield return new License(item);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reopens the handle into hCmSE, then reads each box's contents under firm code 10, which
    /// FirmCodes lists as the legacy testing firm.
    /// </summary>
    public void ConsoleDump()
    {
        hCmSE = CmApi.CmAccess(default(CmAccessOption), CmAcc);

        if (hCmSE == null)
        {
            return;
        }

        foreach (var box in CmApi.CmGetBoxes(hCmSE))
        {
            foreach (var item in CmApi.CmGetBoxContents2(hCmSE, default(CmGetBoxContentsOption), 10, box))
            {
            }
        }
    }

    /// <summary>
    /// The sessions the runtime holds on licences, each with the process that opened it. Without a
    /// handle there are none.
    /// </summary>
    public IEnumerable<LicenseSession> GetSessions()
    {
        return hCmSE != null
            ? CmApi.CmGetSessions(hCmSE).Select(s => new LicenseSession(s.FirmCode, s.ProductCode, s.ProcessId))
            : [];
    }

    /// <summary>
    /// Clearing the field lets GetContainers reopen the handle on its next call, and a second
    /// release skips CmRelease.
    /// </summary>
    public void ReleaseHandle()
    {
        if (hCmSE != null)
        {
            CmApi.CmRelease(hCmSE);
        }

        hCmSE = null;
    }

    private CmBoxInfo GetBoxInfo(Container container)
    {
        if (hCmSE == null)
        {
            return null;
        }

        var boxes = CmApi.CmGetBoxes(hCmSE);

        if (boxes == null)
        {
            return null;
        }

        foreach (var box in boxes)
        {
            // Container serial numbers take the form mask, hyphen, serial. For example, box mask 3
            // with serial 1234567 matches "3-1234567".
            if (box != null && container.SerialNumber == $"{box.BoxMask}-{box.SerialNumber}")
            {
                return box;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns 0 both for a missing box and for a box with no entry under any listed firm code.
    /// </summary>
    private UInt32 GetFirmCode(CmBoxInfo box)
    {
        if (box == null)
        {
            return 0;
        }

        foreach (var firm in FirmCodes)
        {
            foreach (var item in CmApi.CmGetBoxContents2(hCmSE, CmGetBoxContentsOption.cmGPartitionData, firm.Key, box))
            {
                if (item != null && item.FirmCode == firm.Key)
                {
                    return firm.Key;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Each firm code is yielded once per matching entry, so a box with two entries under 6001885
    /// yields that code twice.
    /// </summary>
    private IEnumerable<UInt32> GetFirmCodes(CmBoxInfo box)
    {
        foreach (var firm in FirmCodes)
        {
            if (box != null)
            {
                foreach (var item in CmApi.CmGetBoxContents2(hCmSE, CmGetBoxContentsOption.cmGPartitionData, firm.Key, box))
                {
                    if (item != null && item.FirmCode == firm.Key)
                    {
                        yield return firm.Key;
                    }
                }
            }
        }
    }
}
