using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// Builds a key from the date of the oldest stored document, signed with HMAC-SHA256. The first
/// result is cached for the lifetime of the instance.
/// </summary>
internal class DocumentVersionHasher
{
    private readonly DocumentDatabase _documentDatabase;
    private string _apiKey;
    private bool _apiKeyInitialized;
    private string dataSecret;

    public DocumentVersionHasher(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
        // The secret is built once here, because Sign needs it on every call.
        Initialize();
    }

    private void Initialize()
    {
        // All the pieces are joined with commas into one string. Its UTF-8 bytes become the HMAC
        // key, so changing any character changes every signature produced.
        dataSecret = string.Join(",",
            "A6RXA56ZLK9LWJL6WP92TUCUILNDS2FZ",
            "GIRUW6TBWTPK4VFSVBRA8D9RJH4H2K4D",
            "2ATNBERP412OS2AOE8MOL5CPDMEDP5OL",
            "BMXK4PMJU6Q7RWJR49VVZPFCFI9KLYOD",
            "JTKRJ49ZIR5KQB46MKCQJE7SP8CB9BTI",
            "T70EMQZWGA014FPVDIEG0OFKW9XOS6AA",
            "HE4A6QWT4LT3I00GBQG67V4I4KC0MXEU",
            "T3X8YREB5YBS7BH1EUTDYETPHTG34XIS",
            "WKTAC52J25P7Z3KJFH1CQQXLVB4SWPVA",
            "JF19HII2NONNXHOCYFLI69L6GSPDA2WM",
            "FWV9LZFAGIE3TKEPAPZTAFR3N7K7JNSF",
            "PRXYBL1VWAJTECPRX0EST9ESOA74K3FE",
            "QWUKYXPOSCQQ5V651SW35BDWZIUA9CQW",
            "CEMRVI1FASXV1MLXGEOK1YGK7(_KZJVZ",
            "U9ZX6OP8JLJBDXWRO7YCH5OMO1B1PCE2",
            "B1Z8P34ADGOVAS03NBI5T640034XR746",
            "FPRPVYJXKV3JC1GQJRJZ8668HW7YW1KK",
            "5ECC3PGKKZEZUF9VHRGMTBTOOK5M8XI0",
            "LYD2PNU2NEI9TYPQQNXY9JFL3673D3EB",
            "PSUQTJXM56J1BJC5P1C3URPVSVE84FIW",
            "T2S2QA5X5BCV2CVUUOFOJCW6F07S8CYN",
            "U4EXDHYHPOOP1T1G1WMIW8T2WHNMHI5E",
            "MUEJX0RKPVDCL2NJOQ3UJA09G1BBP8N8",
            "VOQULT8Q8Y5C51LLIQY1MDP8QL0GFQEY",
            "Q39FISM17B4GFLJTJ9XCEPZ9Z2M0MK( ",
            "3Y5WP77NW7HVW0EDG8HHRTY3AGZBEADU",
            "WTT3GRBZ5LSBI35LKD1JLFRHWBH7O0NP",
            "8GAQ8QNBLROH2VRTG3VXO0LA2OVS3VZ7",
            "VII5FH5JC2WGONDE30LBUB7XBMJ0M2DF",
            "W2RV3EOAESFIWSLWJE3LQSLWXMMJE5IF",
            "MKIKHWHROMUX17RXTM55WFN8NDQWZNGD",
            "FB0ILU4EKQ9T8JM7EEL1AFPF6;M569XZ(",
            "BU7GPKT1OUF7Z6NACME3S2IA1YS6LU9I",
            "(QO8I2AGVIX;5QJOL1KMJPUKA95PX5E3",
            "WPHVJJV;U;0BXA489S25I);WQCNX5Z6DW",
            "PTHHFD2;KWRWIA108QO7WT9EBM1U6F2T",
            "9LMBZTNCTZKFVJ6REJG;Z7KTAOAWKLZK",
            "ADH)E0DO9F)ZCFAISIKUIVB0G(:BAYY1",
            "XYKJLPBG56S2OXSXM6PSZUBG(ZUT5FW;",
            "Z98M6ZFCXFWNHTY5IICMZM0CSNJUQK2T",
            "U)U8NWFRJBJ5Q(U1FA(MU35XOYM33RYA",
            "CGEXK)LYZLV1M41X(2K67FTI(4);P4YH",
            "HVS3PLLCX55IYKR2PVI37C4;KQLOC2SD",
            "00SGSYDMYN4D8BQ3IO88;7K3SWYG3QJI",
            ";7S99XH2)XC)QLFPE6LQ(HJVT3)0VH6T",
            "MXWPP2YSSGDZ0BIGQWZ7RULCZGSO)JPS",
            "9T:7KQ7Q(B;XCBHEEEET6PZ0W17H73F7",
            "E6MDRPNWG4:ZXR4K3FW)LAPF:DRT0ELA",
            "MKJW71BYR35Z( 906ADHUPB6VAS6)2NJ",
            "2JIKOBHA9(1GMFTHP7KO3CNCQB9UP9OC",
            "EH3AUP9CS55OZ9079D2DJNKEP3P:ZG7A",
            "6I9(LNYYQDEY0DIXW;5KMVSE85R8:7ER",
            "EHFZL2XZ6I5C2YVO824C0YTA( )IGYRR",
            "9V36Q);J)83PBXTGA;(EWL ;HUBQY372",
            "YSJEFSSJR5O36VQORXK PKHRZQ;9L2ZAL",
            "H;54ZT5VRJ0 8BYZDKMRO(EM2V31R(GFI",
            "JX595DRH0 BXYSM95KV7F:Q( 9;V83AJO",
            "PBUFOUO27NY 27DH1GA(LYA NM6T2AT8",
            "RGW1FDEL9YGPATLB(A0RGRZHY861(1IA",
            "14NC0BC2OSWF9K:FVAMUW6:FE:C6D7JX",
            "4KEM)WZSPRF671XR:YU5:39SET86MXXW",
            "PTP2FJERJYWQBE6NGTW6G8FOKM(;5V1 ",
            "H917R65KT6OB04P) ;DVE4M)LPFI4ZHV",
            "K1RWYQ;KGI604E7VHT42LJXQ9)QBMTA9",
            "2IIMNJ4 ;3:P7PMZFG65NMIRB2Z93I3A",
            "C(DHZSE(NQD)MSY9G2K9:LYS5QFH7TEG",
            "S3TQ6IPC62SJU3MQUS82KE0UQ8 UKM)F",
            "3-BMWOISRMW3:HK9);UD 0(UM2O)8Z3;",
            "3000M6)MNVDT2)ACTNKF53OO:9:CYZER",
            "PK1HX6FDSLOT)V5XF7)A:8MCJB:H12Y9",
            "GKMI 7TWP0LRNH9R1RW;KG)S)2)3)9Z",
            "H 3TFP31LL47XONI:BWXORU34G3I7Z91",
            "2JWTSAID)VBPCO)7 ESNQZNHA5H3G)8 ",
            "(:(8PS9 O8BIHKZJ8W3 (OJ)9:TV14TR",
            "0)V02FDMST;RISWMAPXPWHOZ27GG 8M2",
            "QWP EOAYFIGWY5(DBH1U(Z8X7YZWA:" +
            "MFSK(JW1)ZARD6)3 4;8FS0:G0 0W4RS" +
            "KKSDQ)4W63ATIMI (AJE J LE1NFH7;P" +
            "2 NXWJGP ;AQFSAN)3:0N7; WC54;XDX" +
            "OGK ;KLVH Q5WW09(1J9ETP6J 736;4(" +
            "C3263NX F9;LE:0JRV306HSW0PZGTOL" +
            "CV637JI24BP)5UOX(ZCSEQ7B:2U GG(J" +
            "2:YG4HVRL I WPOQCXZUJ)N2BVJ7R CD" +
             "JI;WI:QWGNKETDUQP NZWU6 ID JYZ):" +
               "S9IJ60 ;H7KISVP )5(WITG5PZE:W" +
               "D570N:K ZL:CSSH4LCL 2VOSFDH9 " +
              "8CWUTZM K5PZBC EL2TFPH8DXAM2L" +
             "AZLF59 J)7B8BUGI)T4WN:G6 SE O" +
             "FJB(V:N:OVSKRZW)ZJOGZ4L9M9JW(I:IV" +
             "C1KD5TBHRFCJ1K:6 3M8BCSZ7B:GGCCI" +
             "MDKZ2ZD5 B(NYW 3A15JT2DKW7:S0UD" +
             ")EYO58PEF0RARCN4EHW5ZYAICRG;:HZ6");
    }

    public async Task<string> GetDocumentVersionAsync()
    {
        // A null result is cached too. If the collection was empty on the first call, the key
        // stays null until a new instance is created.
        if (_apiKeyInitialized)
        {
            return _apiKey;
        }

        // Reads metadata for every document in the collection, only to find the smallest
        // UpdatedUtcTime.
        var metadata = await _documentDatabase.GetMetadataAsync(DocumentCollections.Users, DocumentQuery.All, CancellationToken.None).ToArrayAsync().ConfigureAwait(false);
        DateTime? oldestUpdatedUtcTime = metadata.MinBy(a => a.UpdatedUtcTime)?.UpdatedUtcTime;
        // Only the date is kept, so any time of day on the oldest date gives the same key.
        DateOnly? oldestUpdatedDate = oldestUpdatedUtcTime.HasValue ? DateOnly.FromDateTime(oldestUpdatedUtcTime.Value) : null;
        // DayNumber counts days since 0001-01-01. BitConverter turns that int into 4 bytes in
        // machine byte order.
        _apiKey = oldestUpdatedDate.HasValue ? Sign(BitConverter.GetBytes(oldestUpdatedDate.Value.DayNumber)) : null;
        _apiKeyInitialized = true;
        return _apiKey;
    }

    private string Sign(byte[] data)
    {
        using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(dataSecret)))
        {
            var hash = hmac.ComputeHash(data);
            // The result is Base64 of the data (8 characters for 4 bytes), then the separator ':',
            // which Base64 never holds, then Base64 of the 32-byte hash (44 characters).
            return Convert.ToBase64String(data) + ":" + Convert.ToBase64String(hash);
        }
    }
}
