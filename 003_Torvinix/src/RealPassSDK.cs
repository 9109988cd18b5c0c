/*
 * Wraps a native document-reader library through P/Invoke and turns its numeric messages into
 * managed events and data objects. A caller first calls Create with an event delegate and a data
 * delegate, then Connect, which reads the device settings into m_sConfig and registers
 * fMsgCallback with the library; StartDocDetect and ReadDocument write m_sConfig back before
 * starting work. The library reports progress as a category in wParam and a code in lParam;
 * fMsgCallback maps each pair to an EventType and, on success codes, calls a Get...Result helper.
 * Those helpers turn fixed-size byte buffers into strings and BMP bytes into Bitmaps and pass them
 * to the data delegate. Defining TRACE keeps the Trace.Write call in WriteLog compiled into this
 * file.
 */
#define TRACE

using System;
using System.Text;
using System.Drawing;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;


namespace Torvinix
{
    /// <summary>
    /// Every native entry point is a static extern, so the per-instance state is only the two
    /// delegates, the kept callback, the cached configuration m_sConfig and the last eDoc result.
    /// </summary>
    public class RealPassSDK
    {
#region Constants
        /***************************************************************************
        * Define constant
        ***************************************************************************/
        public const int RP_RPN_IMG_WIDTH = ( 2560 );
        /// <summary>
        /// The capacity of every image buffer in this class derives from this size: 2560 × 1772 =
        /// 4,536,320 pixels.
        /// </summary>
        public const int RP_RPN_IMG_HEIGHT = ( 1772 );
        public const int RP_RPN_BMP_HEADER_SIZE = ( 1078 );
        /// <summary>
        /// 4,536,320 pixels × 3 bytes per pixel = 13,608,960 bytes of raw RGB24 data.
        /// </summary>
        public const int RP_RPN_IMG_RAW_RGB24_SIZE = ( ( RP_RPN_IMG_WIDTH * RP_RPN_IMG_HEIGHT ) *3 );
        /// <summary>
        /// 1078 + 13,608,960 = 13,610,038 bytes; GetScanResult, GetRFIDResult and GetCusdocResult
        /// allocate this many bytes and pass it as the starting size for each RP_GetImage request.
        /// </summary>
        public const int RP_RPN_IMG_BMP_SIZE = ( RP_RPN_BMP_HEADER_SIZE + RP_RPN_IMG_RAW_RGB24_SIZE );

		public const int RP_DISABLE = 0;
		public const int RP_ENABLE			 = 1;

		public const int RP_TRUE  = 1;
		public const int RP_FALSE = 0;

		/// <summary>
		/// Document type codes as returned by RP_GetDocType; the values are not contiguous, so
		/// GetOCRResult converts them to DocType through a switch rather than a cast.
		/// </summary>
		public const int	RP_DOC_TYPE_UNKNOWN		   = 0;
		public const int	RP_DOC_TYPE_PASSPORT       = 3;
		public const int	RP_DOC_TYPE_VISA           = 4;
		public const int	RP_DOC_TYPE_ID_CARD        = 5;
		public const int	RP_DOC_TYPE_NONE_ICAO      = 6;		
		public const int	RP_DOC_TYPE_ISO18013       = 7;
		public const int	RP_DOC_TYPE_E_PASSPORT     = 13;
		public const int	RP_DOC_TYPE_E_ID_CARD      = 15;
		/// <summary>
		/// 65536 is 0x10000, and the three following KOR codes are 0x10001 to 0x10003;
		/// GetCusdocResult tests for this whole group and then asks for the finer KOR type
		/// separately.
		/// </summary>
		public const int	RP_DOC_TYPE_CUS_KOR        = 65536;
		public const int	RP_DOC_TYPE_CUS_KOR_NATIONAL_ID     = 65537;
		public const int	RP_DOC_TYPE_CUS_KOR_DRIVER_LICENSE  = 65538;
		public const int	RP_DOC_TYPE_CUS_KOR_PASSPORT       = 65539;

		/// <summary>
		/// Message values arrive in pairs: wParam carries a category (100, 200, ... 700) and lParam
		/// a code built as category plus an offset, e.g. RP_MSSG_DOC_READ_COMPLETE = 100 + 12 =
		/// 112.
		/// </summary>
		public const uint	RP_MSSG_GENERAL			   		   = 100;
		public const uint	RP_MSSG_DEVICE_OPEN  			   = (RP_MSSG_GENERAL+1);
		public const uint	RP_MSSG_DEVICE_CLOSE  			   = (RP_MSSG_GENERAL+2);
		public const uint	RP_MSSG_DOC_READ_START		       = (RP_MSSG_GENERAL+11);
		public const uint	RP_MSSG_DOC_READ_COMPLETE          = (RP_MSSG_GENERAL+12);

		/// <summary>
		/// Document-detect codes run from 201 to 206, plus 211 for a barcode seen during detection,
		/// which fMsgCallback answers by fetching barcode results.
		/// </summary>
		public const uint	RP_MSSG_DOC_DETECT			       = 200;
		public const uint	RP_MSSG_DOC_DETECT_OFF             = (RP_MSSG_DOC_DETECT+1);
		public const uint	RP_MSSG_DOC_DETECT_ON              = (RP_MSSG_DOC_DETECT+2);
		public const uint	RP_MSSG_DOC_DETECT_MOVING          = (RP_MSSG_DOC_DETECT+3);
		public const uint	RP_MSSG_DOC_DETECT_NOTREMOVED      = (RP_MSSG_DOC_DETECT+4);
		public const uint	RP_MSSG_DOC_DETECT_TIMEOUT         = (RP_MSSG_DOC_DETECT+5);
		public const uint	RP_MSSG_DOC_DETECT_ABORT           = (RP_MSSG_DOC_DETECT+6);
		public const uint	RP_MSSG_DOC_DETECT_BARCODE         = (RP_MSSG_DOC_DETECT+11);

		public const uint	RP_MSSG_OCR			               = 300;
		public const uint	RP_MSSG_OCR_SUCCESS                = (RP_MSSG_OCR+1);
		public const uint	RP_MSSG_OCR_FAIL                   = (RP_MSSG_OCR+2);

		public const uint	RP_MSSG_SCAN			           = 400;
		public const uint	RP_MSSG_SCAN_SUCCESS               = (RP_MSSG_SCAN+1);
		public const uint	RP_MSSG_SCAN_FAIL                  = (RP_MSSG_SCAN+2);

		public const uint	RP_MSSG_EDOC			           = 500;
		public const uint	RP_MSSG_EDOC_SUCCESS               = (RP_MSSG_EDOC+1);
		public const uint	RP_MSSG_EDOC_FAIL                  = (RP_MSSG_EDOC+2);
        /// <summary>
        /// Codes 511, 512 and 513 have no case in fMsgCallback, so they raise no event there.
        /// </summary>
        public const uint	RP_MSSG_EDOC_DETECT                = (RP_MSSG_EDOC+11);
		public const uint	RP_MSSG_EDOC_NO_DETECT             = (RP_MSSG_EDOC+12);
		public const uint	RP_MSSG_EDOC_DETECT_TIMEOUT        = (RP_MSSG_EDOC+13);
		public const uint	RP_MSSG_EDOC_READING_START         = (RP_MSSG_EDOC+21);

		public const uint	RP_MSSG_BAR			           = 600;
		public const uint	RP_MSSG_BAR_SUCCESS                = (RP_MSSG_BAR+1);
		public const uint	RP_MSSG_BAR_FAIL                   = (RP_MSSG_BAR+2);
		public const uint	RP_MSSG_BAR_READING_START          = (RP_MSSG_BAR+21);

		public const uint	RP_MSSG_CUSDOC			           = 700;
		public const uint	RP_MSSG_CUSDOC_SUCCESS             = (RP_MSSG_CUSDOC+1);
		public const uint	RP_MSSG_CUSDOC_FAIL                = (RP_MSSG_CUSDOC+2);
		public const uint	RP_MSSG_CUSDOC_READING_START       = (RP_MSSG_CUSDOC+21);
        

        // RP_SetConfiguration/RP_GetConfiguration()
        public const int	RP_CONFIG_TYPE_DOC_DETECT_MODE		    = 0x200;
		/// <summary>
		/// These flags are values for the RP_CONFIG_TYPE_DOC_DETECT_MODE key and are combined with
		/// OR; each occupies its own bit from 0x01 to 0x20.
		/// </summary>
		public const int    	RP_DOC_DETECT_CAM			= 0x01;
		public const int    	RP_DOC_DETECT_SEN			= 0x02;        
		public const int    	RP_DOC_DETECT_RF			= 0x04;        
		public const int    	RP_DOC_DETECT_BAR			= 0x08;        
		public const int    	RP_DOC_DETECT_MRZ			= 0x10;
		public const int    	RP_DOC_DETECT_FACE			= 0x20;
		/// <summary>
		/// RP_DOC_DETECT_SEN_CAM and RP_DOC_DETECT_HYBRID both evaluate to 0x02 | 0x01 = 0x03, so
		/// the two names select the same mode.
		/// </summary>
		public const int	    	RP_DOC_DETECT_SEN_CAM			= (RP_DOC_DETECT_SEN | RP_DOC_DETECT_CAM);		
		public const int	RP_DOC_DETECT_HYBRID			= (RP_DOC_DETECT_SEN | RP_DOC_DETECT_CAM);
		public const int	RP_DOC_DETECT_SEN_BAR			= (RP_DOC_DETECT_SEN | RP_DOC_DETECT_BAR);		
		public const int	RP_DOC_DETECT_SEN_MRZ			= (RP_DOC_DETECT_SEN | RP_DOC_DETECT_MRZ);	
		public const int	RP_DOC_DETECT_SEN_FACE			= (RP_DOC_DETECT_SEN | RP_DOC_DETECT_FACE);
		public const int	RP_DOC_DETECT_SEN_BAR_MRZ		= (RP_DOC_DETECT_SEN | RP_DOC_DETECT_BAR | RP_DOC_DETECT_MRZ);		
		public const int	RP_DOC_DETECT_SEN_BAR_FACE		= (RP_DOC_DETECT_SEN | RP_DOC_DETECT_BAR | RP_DOC_DETECT_FACE);		
		public const int	RP_DOC_DETECT_SEN_MRZ_FACE		= (RP_DOC_DETECT_SEN | RP_DOC_DETECT_MRZ | RP_DOC_DETECT_FACE);		
		/// <summary>
		/// For example SEN | BAR | MRZ | FACE = 0x02 | 0x08 | 0x10 | 0x20 = 0x3A; the CAM
		/// counterpart below is 0x39.
		/// </summary>
		public const int	RP_DOC_DETECT_SEN_BAR_MRZ_FACE		= (RP_DOC_DETECT_SEN | RP_DOC_DETECT_BAR | RP_DOC_DETECT_MRZ | RP_DOC_DETECT_FACE);
		public const int	RP_DOC_DETECT_CAM_BAR			= (RP_DOC_DETECT_CAM | RP_DOC_DETECT_BAR);		
		public const int	RP_DOC_DETECT_CAM_MRZ			= (RP_DOC_DETECT_CAM | RP_DOC_DETECT_MRZ);	
		public const int	RP_DOC_DETECT_CAM_FACE			= (RP_DOC_DETECT_CAM | RP_DOC_DETECT_FACE);
		public const int	RP_DOC_DETECT_CAM_BAR_MRZ		= (RP_DOC_DETECT_CAM | RP_DOC_DETECT_BAR | RP_DOC_DETECT_MRZ);		
		public const int	RP_DOC_DETECT_CAM_BAR_FACE		= (RP_DOC_DETECT_CAM | RP_DOC_DETECT_BAR | RP_DOC_DETECT_FACE);		
		public const int	RP_DOC_DETECT_CAM_MRZ_FACE		= (RP_DOC_DETECT_CAM | RP_DOC_DETECT_MRZ | RP_DOC_DETECT_FACE);		
		public const int	RP_DOC_DETECT_CAM_BAR_MRZ_FACE		= (RP_DOC_DETECT_CAM | RP_DOC_DETECT_BAR | RP_DOC_DETECT_MRZ | RP_DOC_DETECT_FACE);
		/// <summary>
		/// Key for the detect timeout read into and written from m_sConfig.sDocDetectInfo.nTimeout.
		/// </summary>
		public const int	RP_CONFIG_TYPE_DOC_DETECT_TIMEOUT	= 0x211;
		public const int 	RP_CONFIG_TYPE_DOC_DETECT_CHECK_NOTREMOVED  = 0x221;
        
		public const int	RP_CONFIG_TYPE_OCR_ENABLE		    = 0x301;
        
		public const int	RP_CONFIG_TYPE_SCAN_ENABLE		    = 0x401;
		public const int	RP_CONFIG_TYPE_SCAN_LIGHT_IR		    = 0x411;
		public const int	RP_CONFIG_TYPE_SCAN_LIGHT_WH		    = 0x412;
		public const int	RP_CONFIG_TYPE_SCAN_LIGHT_UV		    = 0x413;
		public const int	RP_CONFIG_TYPE_SCAN_ENHANCED		    = 0x421;
		/// <summary>
		/// Configuration keys and the values they accept are interleaved here: the 0x4xx names are
		/// keys for RP_Set/GetConfiguration, while RP_SCAN_MODE_NOMAL and RP_SCAN_MODE_HALF are
		/// values.
		/// </summary>
		public const int	RP_CONFIG_TYPE_SCAN_MODE		    = 0x430;
		public const int	RP_CONFIG_TYPE_SCAN_MODE_NOMAL	    	    = 0x431;
		public const int 	RP_SCAN_MODE_NOMAL                 	    = 0x00;
		public const int	RP_CONFIG_TYPE_SCAN_MODE_HALF		    = 0x432;
		public const int 	RP_SCAN_MODE_HALF                  	    = 0x01;
        
		/// <summary>
		/// eDoc keys; the security keys 0x511 to 0x515 map one to one onto the fields of
		/// eDocSecurity in GetSDKConfiguration and SetSDKConfiguration.
		/// </summary>
		public const int	RP_CONFIG_TYPE_EDOC_ENABLE		    = 0x501;
		public const int	RP_CONFIG_TYPE_EDOC_MODE		    = 0x502;
		public const int	RP_CONFIG_TYPE_EDOC_SECURITY		    = 0x510;
		public const int	RP_CONFIG_TYPE_EDOC_SECURITY_BAC	    	    = 0x511;
		public const int	RP_CONFIG_TYPE_EDOC_SECURITY_AA		    = 0x512;
		public const int	RP_CONFIG_TYPE_EDOC_SECURITY_CA		    = 0x513;
		public const int	RP_CONFIG_TYPE_EDOC_SECURITY_PA		    = 0x514;
		public const int	RP_CONFIG_TYPE_EDOC_SECURITY_TA		    = 0x515;
		
		public const int	RP_CONFIG_TYPE_BARCODE_ENABLE		    = 0x601;
		
		public const int	RP_CONFIG_TYPE_CUSTOM_DOC_ENABLE	    = 0x701;
		public const int	RP_CONFIG_TYPE_CUSTOM_DOC_TYPE	    	    = 0x702;
		/// <summary>
		/// Values for RP_CONFIG_TYPE_CUSTOM_DOC_TYPE; GetCusdocResult tests them as bits with
		/// &amp;, so 0x0A (ID_KOR | ID_ISO18013) enables both the KOR and the ISO18013 branches.
		/// </summary>
		public const int 	RP_CUSTOM_DOC_TYPE_UNKNOWN          	    = 0x00;
		public const int 	RP_CUSTOM_DOC_TYPE_ID               	    = 0x01;
		public const int 	RP_CUSTOM_DOC_TYPE_ID_KOR           	    = 0x02;
		public const int 	RP_CUSTOM_DOC_TYPE_ID_ISO18013      	    = 0x08;
		
		/// <summary>
		/// Sixteen consecutive keys, 0x520 to 0x52F; the configuration loops reach them as
		/// RP_CONFIG_TYPE_EDOC_DG1 + index, so index 10 gives 0x52A, the DG11 key.
		/// </summary>
		public const int	RP_CONFIG_TYPE_EDOC_DG1				    = 0x520;
		public const int	RP_CONFIG_TYPE_EDOC_DG2				    = 0x521;
		public const int	RP_CONFIG_TYPE_EDOC_DG3				    = 0x522;
		public const int	RP_CONFIG_TYPE_EDOC_DG4				    = 0x523;
		public const int	RP_CONFIG_TYPE_EDOC_DG5				    = 0x524;
		public const int	RP_CONFIG_TYPE_EDOC_DG6				    = 0x525;
		public const int	RP_CONFIG_TYPE_EDOC_DG7				    = 0x526;
		public const int	RP_CONFIG_TYPE_EDOC_DG8				    = 0x527;
		public const int	RP_CONFIG_TYPE_EDOC_DG9				    = 0x528;
		public const int	RP_CONFIG_TYPE_EDOC_DG10			    = 0x529;
		public const int	RP_CONFIG_TYPE_EDOC_DG11			    = 0x52A;
		public const int	RP_CONFIG_TYPE_EDOC_DG12 			    = 0x52B;
		public const int	RP_CONFIG_TYPE_EDOC_DG13 			    = 0x52C;
		public const int	RP_CONFIG_TYPE_EDOC_DG14 			    = 0x52D;
		public const int	RP_CONFIG_TYPE_EDOC_DG15 			    = 0x52E;
		public const int	RP_CONFIG_TYPE_EDOC_DG16 			    = 0x52F;

        /***************************************************************************
        * Define constant
        ***************************************************************************/
		public const int		RP_CUS_DATA_TYPE_NAME			   		= 0x01;
		/// <summary>
		/// Selectors for RP_GetCustomDocData; only RP_CUS_DATA_TYPE_EXPIRE_DAY is requested in this
		/// class, into a 9-byte buffer.
		/// </summary>
		public const int		RP_CUS_DATA_TYPE_BIRTH_DAY			   = 0x02;
		public const int		RP_CUS_DATA_TYPE_EXPIRE_DAY			   = 0x03;

        // enum RP_EPASS_RESULT
		public const int		RP_E_PASS_SUCCESS						= 0;
		/// <summary>
		/// Result codes 0 to 7 for eDoc checks; ConvertRP_E_PASS_RESULT maps them onto RFIDResult,
		/// whose members are declared in the same order.
		/// </summary>
		public const int		RP_E_PASS_ERROR							= 1;
		public const int		RP_E_PASS_NOT_POSSIBLE					= 2;
		public const int		RP_E_PASS_EXISTED						= 3;
		public const int		RP_E_PASS_ERR_READ_DATA					= 4;
		public const int		RP_E_PASS_ERR_NO_DATA					= 5;
		public const int		RP_E_PASS_ERR_DECODE_DATA				= 6;
		public const int		RP_E_PASS_ERR_HASH						= 7;


        // enum RP_DOC_READ_TYPE
		public const int RP_TYPE_DOC_READ_NOMAL	= 0x00;
		public const int RP_TYPE_DOC_READ_ENHANCE_IR = 0x01;

        //// RP_EDOC_DG_RESULT
		public const int RP_EDOC_DATA_GROUP_SIZE_MAX  =  (64 *1024);
		/// <summary>
		/// Data group indices are zero-based, so RP_DG1 is 0; GetRFIDResult passes its loop counter
		/// straight to RP_eDoc_GetData, where counter i reads group i + 1.
		/// </summary>
		public const int RP_DG1   = 0;
		public const int RP_DG2   = 1;
		public const int RP_DG3   = 2;
		public const int RP_DG4   = 3;
		public const int RP_DG5   = 4;
		public const int RP_DG6   = 5;
		public const int RP_DG7   = 6;
		public const int RP_DG8   = 7;
		public const int RP_DG9   = 8;
		public const int RP_DG10  = 9;
		public const int RP_DG11  = 10;
		public const int RP_DG12  = 11;
		public const int RP_DG13  = 12;
		public const int RP_DG14  = 13;
		public const int RP_DG15  = 14;
		public const int RP_DG16  = 15;
		/// <summary>
		/// EF_COM (16) and EF_SOD (17) lie outside the 0 to 15 loop in GetRFIDResult, so that loop
		/// does not read them.
		/// </summary>
		public const int RP_EF_COM  = 16;
		public const int RP_EF_SOD  = 17;


        // RPE_IMG_TYPE (image type)
		public const int	RP_IMG_TYPE_SCAN					= 0;
		/// <summary>
		/// Image selectors for RP_GetImage and RP_SaveImage; ImageType repeats these values so
		/// SaveImage can cast its enum argument directly.
		/// </summary>
		public const int	RP_IMG_TYPE_MRZ					= 1;
		public const int	RP_IMG_TYPE_PHOTO					= 2;
		public const int	RP_IMG_TYPE_IR						= 3;
		public const int	RP_IMG_TYPE_WH						= 4;
		public const int	RP_IMG_TYPE_UV						= 5;
		public const int	RP_IMG_E_PHOTO						= 6;
		public const int	RP_IMG_E_FINGER1					= 7;
		public const int	RP_IMG_E_FINGER2					= 8;

        /***************************************************************************
        * For Custom Doc Image Index
        ***************************************************************************/
		public const int 	RP_IMG_TYPE_ID_IR                   = 21;
		/// <summary>
		/// Image selectors used only in GetCusdocResult for the KOR and ISO18013 results.
		/// </summary>
		public const int 	RP_IMG_TYPE_ID_WH                   = 22;
		public const int 	RP_IMG_TYPE_ID_UV                   = 23;
		public const int 	RP_IMG_TYPE_ID_PHOTO                = 25;
		public const int 	RP_IMG_TYPE_TD3_IR                = 31;
		public const int 	RP_IMG_TYPE_TD3_WH                = 32;
		public const int 	RP_IMG_TYPE_TD3_UV                = 33;



        // RPN_IMG_FORMAT_XXX (image format)
		public const int	RP_IMG_FORMAT_BMP		   		= 0;
		/// <summary>
		/// Format codes for RP_GetImage and RP_SaveImage; codes 0 to 5 line up with ImageFromat,
		/// while GRAY_BMP (10) is requested directly for the MRZ image in GetScanResult.
		/// </summary>
		public const int	RP_IMG_FORMAT_JPEG		   		= 1;
		public const int	RP_IMG_FORMAT_JPEG2000	   		= 2;
		public const int	RP_IMG_FORMAT_PNG		   		= 3;
		public const int	RP_IMG_FORMAT_TIFF		   		= 4;
		public const int	RP_IMG_FORMAT_WSQ		   		= 5;
		public const int	RP_IMG_FORMAT_RAW		   		= 6;
		public const int	RP_IMG_FORMAT_BAYER		   		= 7;
		public const int	RP_IMG_FORMAT_GRAY_BMP		   		= 10;
		public const int	RP_IMG_FORMAT_GRAY_JPEG		   		= 11;

        ///******************************************************************************
        // * BarcodeScanner
        // *****************************************************************************/
		public const int RP_BAR_MAX_LEN = 4096;

		/// <summary>
		/// One bit per barcode type, from bit 0 (CODE11) to bit 23 (INTELMAIL); GetBarResult turns
		/// a single set bit n into BARType value n + 1.
		/// </summary>
		public const int RP_BAR_TYPE_UNKNOWN		= (0x00000000);
		public const int RP_BAR_TYPE_CODE11		= (0x00000001);
		public const int RP_BAR_TYPE_CODE39 		= (0x00000002);
		public const int RP_BAR_TYPE_CODE39EX   		= (0x00000004);
		public const int RP_BAR_TYPE_CODE93 		= (0x00000008);
		public const int RP_BAR_TYPE_CODE128		= (0x00000010);
		public const int RP_BAR_TYPE_CODABAR 	    	= (0x00000020);
		public const int RP_BAR_TYPE_INTER2OF5   	= (0x00000040);
		public const int RP_BAR_TYPE_PATCHCODE  	= (0x00000080);
		public const int RP_BAR_TYPE_EAN8       		= (0x00000100);
		public const int RP_BAR_TYPE_EAN13       	= (0x00000200);
		public const int RP_BAR_TYPE_UPCA        		= (0x00000400);
		public const int RP_BAR_TYPE_UPCE        		= (0x00000800);
		public const int RP_BAR_TYPE_PLUS2       	= (0x00001000);
		public const int RP_BAR_TYPE_PLUS5      	= (0x00002000);
		public const int RP_BAR_TYPE_PHARMACODE     = (0x00004000);
		public const int RP_BAR_TYPE_PDF417     	= (0x00008000);
		public const int RP_BAR_TYPE_DATAMATRIX   	= (0x00010000);
		public const int RP_BAR_TYPE_QRCODE    	= (0x00020000);
		public const int RP_BAR_TYPE_MICROQRCODE 	= (0x00040000);            
		public const int RP_BAR_TYPE_POSTNET 	    	= (0x00080000);	
		public const int RP_BAR_TYPE_PLANET		    	= (0x00100000);
		public const int RP_BAR_TYPE_RM4SCC		 	= (0x00200000);
		public const int RP_BAR_TYPE_AUSPOST		    	= (0x00400000);    
		public const int RP_BAR_TYPE_INTELMAIL		= (0x00800000);

        /// <summary>
        /// Kept in a field so the delegate handed to RP_SetMessageCallback stays reachable as long
        /// as this object lives; a delegate referenced only by a local could be collected while the
        /// native library still calls it.
        /// </summary>
        private RP_MessageCallback m_delMessageCallback = null;
        /// <summary>
        /// Set by Create and invoked directly by fMsgCallback and every Get...Result helper, so
        /// Create must receive non-null delegates before Connect registers the callback.
        /// </summary>
        private EventDelegate m_EventDelegate;
        private DataDelegate m_DataDelegate;

        public const int RP_SUCCESS = 0;

        /// <summary>
        /// Cached device settings: filled by GetSDKConfiguration during Connect, editable by the
        /// caller, and pushed back by SetSDKConfiguration at the start of StartDocDetect and
        /// ReadDocument.
        /// </summary>
        public CONFIG m_sConfig;
        /// <summary>
        /// Replaced with a fresh value each time GetRFIDResult runs, so it holds only the most
        /// recent eDoc read.
        /// </summary>
        public RFID_RESULT m_sRFIDResult;
        /// <summary>
        /// One slot per data group DG1 to DG16; a slot is non-null only when that group both passed
        /// its check and was read, and each stream is left positioned at its end after writing.
        /// </summary>
        public MemoryStream[] m_armsRFIDData;
        #endregion

        #region Types
        /// <summary>
        /// Signature of the native notification: the category arrives in unWParam and the specific
        /// code in unLParam, as dispatched by fMsgCallback.
        /// </summary>
        public delegate void RP_MessageCallback(int nReserved, uint unWParam, uint unLParam);
        /// <summary>
        /// Receives status changes translated from native messages.
        /// </summary>
        public delegate void EventDelegate(EventType eventType);
        /// <summary>
        /// Receives results; the runtime type of data depends on dataType, as listed on the
        /// DataType enum.
        /// </summary>
        public delegate void DataDelegate(DataType dataType, object data);

        /// <summary>
        /// Declared in the same order as the RP_BAR_TYPE_ bits, so bit n of the native type maps to
        /// member n + 1 and UNKNOWN stays at 0.
        /// </summary>
        public enum BARType
        {
            UNKNOWN,
            CODE11,
            CODE39,
            CODE39EX,
            CODE93,
            CODE128,
            CODABAR,
            INTER2OF5,
            PATCHCODE,
            EAN8,
            EAN13,
            UPCA,
            UPCE,
            PLUS2,
            PLUS5,
            PHARMACODE,
            PDF417,
            DATAMATRIX,
            QRCODE,
            MICROQRCODE,
            POSTNET,
            PLANET,
            RM4SCC,
            AUSPOST,
            INTELMAIL,
        }

        /// <summary>
        /// One decoded barcode: raw bytes from RP_GetBarcodeData, text forms from
        /// RP_GetBarcodeString and a bounding box from RP_GetBarcodePosition; fields whose native
        /// call failed keep their defaults (null or 0).
        /// </summary>
        public struct BAR_INFO
        {
            public BARType eBarType;
            public byte[] pbyData;
            public string strBarType;
            public string strBarData;
            public int nPosLeft;
            public int nPosTop;
            public int nPosRight;
            public int nPosBottom;
        }

        /// <summary>
        /// nBarCnt equals the length of sBarInfo, both set from RP_GetBarcodeCnt.
        /// </summary>
        public struct BAR_RESULT
        {
            public int nBarCnt;
            public BAR_INFO[] sBarInfo;
        }

        public struct BarcodeInfo
        {
            public int nEnable;
        }

        /// <summary>
        /// Managed mirror of the settings that GetSDKConfiguration and SetSDKConfiguration exchange
        /// with the library key by key.
        /// </summary>
        public struct CONFIG
        {
            public DocDetectInfo sDocDetectInfo;
            public OcrInfo sOcrInfo;
            public ScanInfo sScanInfo;
            public eDocInfo seDocInfo;
            public BarcodeInfo sBarcodeInfo;
            public CustomDocInfo sCustomDocInfo;
            public MiscInfo sMiscInfo;
        }

        /// <summary>
        /// Delivered with DataType.CUSDOC_KOREAN_RESULT; text fields stay empty or null and images
        /// null when the matching native call fails.
        /// </summary>
        public struct CUSDOC_KOR_RESULT
        {
            public CusdocTypeKorean eDocType;
            public bool bGenuine;
            public string strDOB;
            public string strNumber;
            public string strName;
            public string strExpireDay;
            public Bitmap bmImgIR;
            public Bitmap bmImgWH;
            public Bitmap bmImgUV;
            public Bitmap bmImgPhoto;
        }

        /// <summary>
        /// Delivered with DataType.CUSDOC_ISO18013_RESULT; strMRZ is null if
        /// RP_GetCustomDocData_ISO18013 failed.
        /// </summary>
        public struct CUSDOC_RESULT
        {
            public string strMRZ;
            public bool bCheckDigitResult;
            public Bitmap bmImgIR;
            public Bitmap bmImgWH;
            public Bitmap bmImgUV;
            public Bitmap bmImgPhoto;
        }

        public enum CusDocType
        {
            UNKNOWN,
            KOR_NATIONAL_ID,
            KOR_DRIVER_LICENSE,
        }

        /// <summary>
        /// Set in GetCusdocResult from the KOR type reported by RP_GetCustomDocData_KorIDType;
        /// UNKNOWN remains when that type is not one of the three handled codes.
        /// </summary>
        public enum CusdocTypeKorean
        {
            UNKNOWN,
            KOREAN_NATIONAL_ID,
            KOREAN_DRIVER_LICENSE,
            KOREAN_PASSPORT,
        }

        /// <summary>
        /// nCustomDocType is a bit set of RP_CUSTOM_DOC_TYPE_ values, tested with &amp; in
        /// GetCusdocResult.
        /// </summary>
        public struct CustomDocInfo
        {
            public int nEnable;
            public int nCustomDocType;
        }

        /// <summary>
        /// Payload types by member: DOC_TYPE carries a DocType; the TEXT_ members carry a string;
        /// MRZ_INFO_RESULT an MRZ_INFO_RESULT; the IMAGE_ members a Bitmap; EDOC_RESULT an
        /// RFID_RESULT; BAR_RESULT a BAR_RESULT; CUSDOC_KOREAN_RESULT a CUSDOC_KOR_RESULT;
        /// CUSDOC_ISO18013_RESULT a CUSDOC_RESULT.
        /// </summary>
        public enum DataType
        {
            DOC_TYPE,
            TEXT_MRZ1,
            TEXT_MRZ2,
            TEXT_MRZ3,
            MRZ_INFO_RESULT,
            IMAGE_OCR,
            IMAGE_IR,
            IMAGE_WH,
            IMAGE_UV,
            IMAGE_PHOTO,
            IMAGE_E_PHOTO,
            IMAGE_E_FINGER_1,
            IMAGE_E_FINGER_2,
            TEXT_E_MRZ1,
            TEXT_E_MRZ2,
            TEXT_E_MRZ3,
            EDOC_RESULT,
            BAR_RESULT,
            CUSDOC_KOREAN_RESULT,
            CUSDOC_ISO18013_RESULT,
        }

        /// <summary>
        /// nMode holds RP_DOC_DETECT_ flags and is also the argument StartDocDetect passes to
        /// RP_StartDocDetect.
        /// </summary>
        public struct DocDetectInfo
        {
            public int nTimeout;
            public int nMode;
            public int nCheckNotRemoved;
        }

        /// <summary>
        /// Numbered 0 to 6, unlike the RP_DOC_TYPE_ codes (PASSPORT is 1 here but 3 natively), so
        /// never cast a native code to this enum.
        /// </summary>
        public enum DocType
        {
            UNKNOWN,
            PASSPORT,
            VISA,
            ID_CARD,
            NONE_ICAO,
            E_PASSPORT,
            E_ID_CARD,
        }

        /// <summary>
        /// fMsgCallback has no path that raises DOC_DETECT_OFF; that native code is received and
        /// dropped.
        /// </summary>
        public enum EventType
        {
            DEVICE_CONNECTED,
            DEVICE_DISCONNECTED,
            DOCUMENT_READING_START,
            DOCUMENT_READING_COMPLETE,
            DOC_DETECT_OFF,
            DOC_DETECT_ON,
            DOC_DETECT_MOVING,
            DOC_DETECT_NOTREMOVED,
            DOC_DETECT_TIMEOUT,
            DOC_DETECT_ABORT,
            DOC_DETECT_BARCODE,
            OCR_SUCCESS,
            OCR_FAIL,
            SCAN_SUCCESS,
            SCAN_FAIL,
            EDOC_SUCCESS,
            EDOC_FAIL,
            EDOC_READING_START,
            BAR_SUCCESS,
            BAR_FAIL,
            BAR_READING_START,
            CUSDOC_SUCCESS,
            CUSDOC_FAIL,
            CUSDOC_READING_START,
        }

        /// <summary>
        /// Values 0 to 5 equal the RP_IMG_FORMAT_ codes, which is what lets SaveImage cast this
        /// enum straight to the native format argument.
        /// </summary>
        public enum ImageFromat
        {
            BMP,
            JPEG,
            JPEG2K,
            PNG,
            TIFF,
            WAQ,
        }

        /// <summary>
        /// Explicit values equal the RP_IMG_TYPE_ constants so SaveImage can pass (int)eImgType
        /// unchanged.
        /// </summary>
        public enum ImageType
        {
            RP_IMG_TYPE_SCAN = 0,
            RP_IMG_TYPE_MRZ = 1,
            RP_IMG_TYPE_PHOTO = 2,
            RP_IMG_TYPE_IR = 3,
            RP_IMG_TYPE_WH = 4,
            RP_IMG_TYPE_UV = 5,
            RP_IMG_E_PHOTO = 6,
            RP_IMG_E_FINGER1 = 7,
            RP_IMG_E_FINGER2 = 8,
            RP_IMG_TYPE_ID_IR = 21,
            RP_IMG_TYPE_ID_WH = 22,
            RP_IMG_TYPE_ID_UV = 23,
            RP_IMG_TYPE_ID_PHOTO = 25,
            RP_IMG_TYPE_TD3_IR = 31,
            RP_IMG_TYPE_TD3_WH = 32,
            RP_IMG_TYPE_TD3_UV = 33,
        }

        /// <summary>
        /// String copy of RP_MRZ_INFO_STRUCT built in GetOCRResult; each string is the native fixed
        /// buffer decoded as ASCII with trailing NULs removed.
        /// </summary>
        public struct MRZ_INFO_RESULT
        {
            public string strDocType;
            public string strIssuingState;
            public string strName;
            public string strDocNum;
            public string strDocNumCD;
            public string strDocNumCDR;
            public string strNationality;
            public string strBirth;
            public string strBirthCD;
            public string strBirthCDR;
            public string strSex;
            public string strExpiry;
            public string strExpiryCD;
            public string strExpiryCDR;
            public string strOptional;
            public string strOptionalCD;
            public string strOptionalCDR;
            public string strCompositeCD;
            public string strCompositeCDR;
            public string strOptional2;
            public string strSurname;
            public string strGivenNames;
            public string strNationalityEx;
            public string strBirthEx;
            public string strExpiryEx;
            public bool bPassNumCDR;
            public bool bBirthCDR;
            public bool bExpiryCDR;
            public bool bOptionalCDR;
            public bool bCompositeCDR;
        }

        public struct MiscInfo
        {
            public int nExtPwrStatus;
            public int nAutoLEDControl;
            public int nSilentMode;
        }

        public struct OcrInfo
        {
            public int nEnable;
        }

        /// <summary>
        /// Member order matches RP_E_PASS_ codes 0 to 7, though ConvertRP_E_PASS_RESULT still maps
        /// through an explicit switch.
        /// </summary>
        public enum RFIDResult
        {
            SUCCESS,
            ERROR,
            IMPOSSIBLE,
            EXISTED,
            ERR_READ_DATA,
            ERR_NO_DATA,
            ERR_DECODE_DATA,
            ERR_HASH,
        }

        public struct RFID_DATA
        {
            public int nSize;
            public byte[] pbyData;
        }

        /// <summary>
        /// eDGx is allocated with 16 entries only when RP_eDoc_GetResult succeeds; otherwise it
        /// stays null and the result is not delivered.
        /// </summary>
        public struct RFID_RESULT
        {
            public RFIDResult eBAC;
            public RFIDResult eAA;
            public RFIDResult eCA;
            public RFIDResult ePA;
            public RFIDResult eTA;
            public RFIDResult[] eDGx;
        }

        /// <summary>
        /// Passed by ref to the native call; the field order and the fixed 99-byte array must match
        /// the native layout because structs use sequential layout by default.
        /// </summary>
        public struct RP_CUSDATA_ISO18013_STRUCT
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 99)]
            public byte[] strMRZ;
            /// <summary>
            /// I1 marshals this bool as a single byte, unlike the 4-byte Bool fields of
            /// RP_MRZ_INFO_STRUCT.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)]
            public bool bCheckDigitResult;
        }

        /// <summary>
        /// Layout must match the native MRZ structure exactly: fields in declaration order, each
        /// ByValArray occupying exactly SizeConst bytes inline, e.g. 40 bytes for strName.
        /// </summary>
        public struct RP_MRZ_INFO_STRUCT
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public byte[] strDocType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] strIssuingState;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public byte[] strName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public byte[] strDocNum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] strDocNumCD;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] strDocNumCDR;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] strNationality;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
            public byte[] strBirth;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] strBirthCD;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] strBirthCDR;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] strSex;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
            public byte[] strExpiry;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] strExpiryCD;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] strExpiryCDR;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] strOptional;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] strOptionalCD;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] strOptionalCDR;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] strCompositeCD;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] strCompositeCDR;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] strOptional2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public byte[] strSurname;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public byte[] strGivenNames;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 41)]
            public byte[] strNationalityEx;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
            public byte[] strBirthEx;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
            public byte[] strExpiryEx;
            /// <summary>
            /// UnmanagedType.Bool marshals as a 4-byte integer where nonzero means true.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)]
            public bool bPassNumCDR;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bBirthCDR;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bExpiryCDR;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bOptionalCDR;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bCompositeCDR;
        }

        /// <summary>
        /// Each field is exchanged with the key of the same name, e.g. nIR with
        /// RP_CONFIG_TYPE_SCAN_LIGHT_IR.
        /// </summary>
        public struct ScanInfo
        {
            public int nEnable;
            public int nMode;
            public int nIR;
            public int nWH;
            public int nUV;
            public int nEnhanced;
        }

        /// <summary>
        /// nDGx must hold 16 entries before any configuration call, since both loops index it 0 to
        /// 15; Create allocates it.
        /// </summary>
        public struct eDocInfo
        {
            public int nEnable;
            public int nMode;
            public eDocSecurity sRPeDocSecurity;
            public int[] nDGx;
        }

        /// <summary>
        /// One field per security key 0x511 to 0x515.
        /// </summary>
        public struct eDocSecurity
        {
            public int nBAC;
            public int nAA;
            public int nCA;
            public int nPA;
            public int nTA;
        }
        #endregion

        #region DLL
        /***************************************************************************
        * RealPassLib DLL Function
        ***************************************************************************/
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_InitSDK
        public static extern int RP_InitSDK(int nReserved, ref int pnDeviceType);

        /// <summary>
        /// Called only from Destroy, whose result ignores this return value.
        /// </summary>
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_ReleaseSDK
        public static extern int RP_ReleaseSDK();

        /// <summary>
        /// The delegate passed here is kept in m_delMessageCallback by Connect so it outlives this
        /// call.
        /// </summary>
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_SetMessageCallback
        public static extern int RP_SetMessageCallback(RP_MessageCallback fRPMsgCallback);

        /// <summary>
        /// Connect passes a zero window handle as hAppWHND.
        /// </summary>
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_Connect
        public static extern int RP_Connect(int nReserved, IntPtr hAppWHND);

        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_Disconnect
        public static extern int RP_Disconnect();
        
        /// <summary>
        /// The caller supplies the buffer; GetDeviceSN offers 21 bytes.
        /// </summary>
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_GetDeviceSN
        public static extern int RP_GetDeviceSN(byte[] strDeviceSN);

        /// <summary>
        /// StartDocDetect passes m_sConfig.sDocDetectInfo.nMode in this nReserved argument.
        /// </summary>
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_StartDocDetect
        public static extern int RP_StartDocDetect(int nReserved);

        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_StopDocDetect
        public static extern int RP_StopDocDetect();

        /// <summary>
        /// Return values of this call are ignored throughout SetSDKConfiguration.
        /// </summary>
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_SetConfiguration
        public static extern int RP_SetConfiguration(int nTypeParam, int nValue);

        /// <summary>
        /// Writes the value for nTypeParam through the ref argument; GetSDKConfiguration passes
        /// fields of m_sConfig here so they are filled in place.
        /// </summary>
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_GetConfiguration
        public static extern int RP_GetConfiguration(int nTypeParam, ref int pnValue);

        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_ReadDoc
        public static extern int RP_ReadDoc();
        
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_GetDocType
        public static extern int RP_GetDocType(ref int pnDocType);
        
        /// <summary>
        /// Fills three caller-supplied buffers with MRZ lines; both callers use 45 bytes per buffer
        /// and read the result as NUL-padded ASCII.
        /// </summary>
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_GetMRZTextEx
        public static extern int RP_GetMRZTextEx(byte[] strMRZ1, byte[] strMRZ2, byte[] strMRZ3);

        /// <summary>
        /// npImgSize goes in as the buffer capacity and is passed by ref, so every caller resets it
        /// to RP_RPN_IMG_BMP_SIZE before the next request.
        /// </summary>
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_GetImage
        public static extern int RP_GetImage(int nImgType, int nImgFormat, byte[] bypImgBuf, ref int npImgSize,int nComRatio);

        /// <summary>
        /// charFileName must end with a NUL; SaveImage appends one.
        /// </summary>
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_SaveImage
        public static extern int RP_SaveImage(int nImgType, int nImgFormat, int nComRatio, char[] charFileName);

        /// <summary>
        /// pnDGx must hold 16 ints, one result code per data group; the other five outputs are
        /// single security check results.
        /// </summary>
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_eDoc_GetResult
        public static extern int RP_eDoc_GetResult(int[] pnDGx, ref int pnBAC, ref int npAA, ref int npCA, ref int npPA, ref int npTA);

        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_eDoc_GetMRZEx
        public static extern int RP_eDoc_GetMRZEx(byte[] strMRZ1, byte[] strMRZ2, byte[] strMRZ3);

        /// <summary>
        /// Takes the same three MRZ buffers that RP_GetMRZTextEx filled and writes the split fields
        /// into psMrzInfo.
        /// </summary>
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_ParsingMRZ
        public static extern int RP_ParsingMRZ(byte[] strMRZ1, byte[] strMRZ2, byte[] strMRZ3, ref RP_MRZ_INFO_STRUCT psMrzInfo);

        /// <summary>
        /// nDataType is the zero-based group index; pnDataSize goes in as capacity and comes back
        /// as the byte count GetRFIDResult copies.
        /// </summary>
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_eDoc_GetData
        public static extern int RP_eDoc_GetData(int nDataType, byte[] pData, ref int pnDataSize);

        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_eDoc_InitTALocalStorage
        public static extern int RP_eDoc_InitTALocalStorage();

        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_eDoc_AddCVCertification
        public static extern int RP_eDoc_AddCVCertification(char[] strCVCertFileName, char[] strCVCertKeyFileName);

        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_GetBarcodeCnt
        public static extern int RP_GetBarcodeCnt(ref int pnBarCnt);

        /// <summary>
        /// pnBarDataLen enters as the capacity (RP_BAR_MAX_LEN) and its returned value sets how
        /// many bytes GetBarResult keeps.
        /// </summary>
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_GetBarcodeData
        public static extern int RP_GetBarcodeData(int nIndex, ref int pnBarType, byte[] pbyBarData, ref int pnBarDataLen);

        /// <summary>
        /// Fills a type-name buffer and a data buffer; GetBarResult passes 4096-byte buffers for
        /// both.
        /// </summary>
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_GetBarcodeString
        public static extern int RP_GetBarcodeString(int nIndex, byte[] pbyBarType, byte[] pbyBarData);

        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_GetBarcodePosition
        public static extern int RP_GetBarcodePosition(int nIndex, ref int pnLeft, ref int pnTop, ref int pnRight, ref int pnBottom);

        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_GetCustomDocData_KorIDType
        public static extern int RP_GetCustomDocData_KorIDType(ref int pnIDType);

        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_GetCustomDocData_KorID
        public static extern int RP_GetCustomDocData_KorID(byte[] strDOB, byte[] strNumber);

        /// <summary>
        /// pbGenuine is a bool by ref, which the default marshaling passes as a 4-byte integer.
        /// </summary>
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_GetCustomDocData_KorIDEx
        public static extern int RP_GetCustomDocData_KorIDEx(byte[] strDOB, byte[] strNumber, byte[] strName, ref bool pbGenuine);

        /// <summary>
        /// Fills the ISO18013 struct, whose fixed 99-byte MRZ array and 1-byte bool must match the
        /// native layout.
        /// </summary>
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_GetCustomDocData_ISO18013
        public static extern int RP_GetCustomDocData_ISO18013(ref RP_CUSDATA_ISO18013_STRUCT psISO18013);

        /// <summary>
        /// nDataType takes an RP_CUS_DATA_TYPE_ selector; the caller decides the buffer size.
        /// </summary>
        [DllImport("RealPassSDK.dll", CharSet = CharSet.Ansi)]	// RP_GetCustomDocData
        public static extern int RP_GetCustomDocData(int nDataType, byte[] strData);
#endregion

        #region Trace Log
        /// <summary>
        /// Public switch for WriteLog; starts enabled.
        /// </summary>
        public bool m_bLog = true;
        
        /// <summary>
        /// Indents by nLevel steps and writes through Trace, which the TRACE define at the top of
        /// the file keeps active; a negative level adds no indentation.
        /// </summary>
        public void WriteLog(int nLevel, string strMsg)
        {
            if (!m_bLog)
                return;

            // Four spaces per level, so level 1 gives "    " and level 2 gives eight spaces.
            string strTabs = "";
            for (int i = 0; i < nLevel; i++)
            {
                strTabs += "    ";
            }
           
            // Trace.Write appends no line terminator, so each message follows the previous output
            // directly unless a listener adds one.
            Trace.Write("[WLAPPER] " + strTabs + strMsg);     
        }
        #endregion


        #region CLASS METHODS
        /// <summary>
        /// Creates the instance.
        /// </summary>
        /// <param name="eventDelegate">Event Delegate routine</param>
        /// <param name="dataDelegate">Data Delegate routine</param>
        /// <returns>RP_SUCCESS on success, otherwise an error code.</returns>
        public int Create(EventDelegate eventDelegate, DataDelegate dataDelegate)
        {
            // Delegates are stored before initialization so they are in place even when RP_InitSDK
            // fails.
            m_EventDelegate = eventDelegate;
            m_DataDelegate = dataDelegate;

            int nRet = 0, nDeviceType = 0;

            // Initialize
            nRet = RP_InitSDK(0, ref nDeviceType);
            // On failure m_sConfig stays at its default, with seDocInfo.nDGx null, so Connect,
            // StartDocDetect and ReadDocument must not be called after a failed Create.
            if (nRet != RP_SUCCESS)
                return nRet;

            // Get Configuration
            m_sConfig = new CONFIG();
            // Sixteen entries, one per data group, as the loops in GetSDKConfiguration and
            // SetSDKConfiguration require.
            m_sConfig.seDocInfo.nDGx = new int[16];

            return nRet;
        }

        /// <summary>
        /// Reads every configured key into m_sConfig in place, ignoring each call's return value;
        /// fields whose read fails keep whatever they held.
        /// </summary>
        private int GetSDKConfiguration()
        {
            // ref to a field of m_sConfig refers to the storage inside this object, not a copy, so
            // the native call updates the cache directly.
            RP_GetConfiguration(RP_CONFIG_TYPE_OCR_ENABLE, ref(m_sConfig.sOcrInfo.nEnable));

            RP_GetConfiguration(RP_CONFIG_TYPE_SCAN_ENABLE, ref(m_sConfig.sScanInfo.nEnable));

            RP_GetConfiguration(RP_CONFIG_TYPE_EDOC_ENABLE, ref(m_sConfig.seDocInfo.nEnable));

            RP_GetConfiguration(RP_CONFIG_TYPE_BARCODE_ENABLE, ref(m_sConfig.sBarcodeInfo.nEnable));

            RP_GetConfiguration(RP_CONFIG_TYPE_CUSTOM_DOC_ENABLE, ref(m_sConfig.sCustomDocInfo.nEnable));

            RP_GetConfiguration(RP_CONFIG_TYPE_SCAN_LIGHT_IR, ref (m_sConfig.sScanInfo.nIR));
            
            RP_GetConfiguration(RP_CONFIG_TYPE_SCAN_LIGHT_WH, ref (m_sConfig.sScanInfo.nWH));
            
            RP_GetConfiguration(RP_CONFIG_TYPE_SCAN_LIGHT_UV, ref (m_sConfig.sScanInfo.nUV));

            RP_GetConfiguration(RP_CONFIG_TYPE_SCAN_ENHANCED, ref (m_sConfig.sScanInfo.nEnhanced));

            RP_GetConfiguration(RP_CONFIG_TYPE_SCAN_MODE, ref (m_sConfig.sScanInfo.nMode));

            RP_GetConfiguration(RP_CONFIG_TYPE_EDOC_SECURITY_BAC, ref (m_sConfig.seDocInfo.sRPeDocSecurity.nBAC));
            
            RP_GetConfiguration(RP_CONFIG_TYPE_EDOC_SECURITY_AA, ref (m_sConfig.seDocInfo.sRPeDocSecurity.nAA));
            
            RP_GetConfiguration(RP_CONFIG_TYPE_EDOC_SECURITY_CA, ref (m_sConfig.seDocInfo.sRPeDocSecurity.nCA));
            
            RP_GetConfiguration(RP_CONFIG_TYPE_EDOC_SECURITY_PA, ref (m_sConfig.seDocInfo.sRPeDocSecurity.nPA));
            
            RP_GetConfiguration(RP_CONFIG_TYPE_EDOC_SECURITY_TA, ref (m_sConfig.seDocInfo.sRPeDocSecurity.nTA));
			
			// Keys 0x520 + nIndex, e.g. nIndex 0 reads the DG1 key 0x520 into nDGx[0] and nIndex
			// 15 reads 0x52F into nDGx[15].
			for(int nIndex=0;nIndex<16;nIndex++)
			{
                RP_GetConfiguration(RP_CONFIG_TYPE_EDOC_DG1+nIndex, ref (m_sConfig.seDocInfo.nDGx[nIndex]));
			}

            // The detect mode read here is the value StartDocDetect later sends to
            // RP_StartDocDetect.
            RP_GetConfiguration(RP_CONFIG_TYPE_DOC_DETECT_MODE, ref (m_sConfig.sDocDetectInfo.nMode));
            
            RP_GetConfiguration(RP_CONFIG_TYPE_DOC_DETECT_TIMEOUT, ref (m_sConfig.sDocDetectInfo.nTimeout));

            RP_GetConfiguration(RP_CONFIG_TYPE_DOC_DETECT_CHECK_NOTREMOVED, ref (m_sConfig.sDocDetectInfo.nCheckNotRemoved));

            // nCustomDocType cached here decides which branches GetCusdocResult takes.
            RP_GetConfiguration(RP_CONFIG_TYPE_CUSTOM_DOC_TYPE, ref (m_sConfig.sCustomDocInfo.nCustomDocType));

            // Always returns RP_SUCCESS regardless of the individual reads.
            return RP_SUCCESS;
        }

        /// <summary>
        /// Writes every cached setting back to the library in the same key order as
        /// GetSDKConfiguration; caller edits to m_sConfig therefore take effect at the next
        /// StartDocDetect or ReadDocument.
        /// </summary>
        private int SetSDKConfiguration()
        {
            RP_SetConfiguration( RP_CONFIG_TYPE_OCR_ENABLE, m_sConfig.sOcrInfo.nEnable);

            RP_SetConfiguration( RP_CONFIG_TYPE_SCAN_ENABLE, m_sConfig.sScanInfo.nEnable);

            RP_SetConfiguration( RP_CONFIG_TYPE_EDOC_ENABLE, m_sConfig.seDocInfo.nEnable);

            RP_SetConfiguration( RP_CONFIG_TYPE_BARCODE_ENABLE, m_sConfig.sBarcodeInfo.nEnable);

            RP_SetConfiguration( RP_CONFIG_TYPE_CUSTOM_DOC_ENABLE, m_sConfig.sCustomDocInfo.nEnable);

            RP_SetConfiguration( RP_CONFIG_TYPE_SCAN_LIGHT_IR,  m_sConfig.sScanInfo.nIR);

            RP_SetConfiguration( RP_CONFIG_TYPE_SCAN_LIGHT_WH,  m_sConfig.sScanInfo.nWH);

            RP_SetConfiguration( RP_CONFIG_TYPE_SCAN_LIGHT_UV,  m_sConfig.sScanInfo.nUV);

            RP_SetConfiguration( RP_CONFIG_TYPE_SCAN_ENHANCED,  m_sConfig.sScanInfo.nEnhanced);

            RP_SetConfiguration( RP_CONFIG_TYPE_SCAN_MODE,  m_sConfig.sScanInfo.nMode);

            RP_SetConfiguration( RP_CONFIG_TYPE_EDOC_SECURITY_BAC,  m_sConfig.seDocInfo.sRPeDocSecurity.nBAC);

            RP_SetConfiguration( RP_CONFIG_TYPE_EDOC_SECURITY_AA,  m_sConfig.seDocInfo.sRPeDocSecurity.nAA);

            RP_SetConfiguration( RP_CONFIG_TYPE_EDOC_SECURITY_CA,  m_sConfig.seDocInfo.sRPeDocSecurity.nCA);

            RP_SetConfiguration( RP_CONFIG_TYPE_EDOC_SECURITY_PA,  m_sConfig.seDocInfo.sRPeDocSecurity.nPA);

            RP_SetConfiguration( RP_CONFIG_TYPE_EDOC_SECURITY_TA,  m_sConfig.seDocInfo.sRPeDocSecurity.nTA);
			
			for(int nIndex=0;nIndex<16;nIndex++)
			{
                // Mirrors the read loop: nDGx[nIndex] is written to key 0x520 + nIndex.
                RP_SetConfiguration( RP_CONFIG_TYPE_EDOC_DG1+nIndex,  m_sConfig.seDocInfo.nDGx[nIndex]);
			}

            RP_SetConfiguration( RP_CONFIG_TYPE_DOC_DETECT_MODE,  m_sConfig.sDocDetectInfo.nMode);

            RP_SetConfiguration( RP_CONFIG_TYPE_DOC_DETECT_TIMEOUT,  m_sConfig.sDocDetectInfo.nTimeout);

            RP_SetConfiguration( RP_CONFIG_TYPE_DOC_DETECT_CHECK_NOTREMOVED,  m_sConfig.sDocDetectInfo.nCheckNotRemoved);

            RP_SetConfiguration( RP_CONFIG_TYPE_CUSTOM_DOC_TYPE,  m_sConfig.sCustomDocInfo.nCustomDocType);

            // Always returns RP_SUCCESS; individual write failures are not reported.
            return RP_SUCCESS;
        }

        /// <summary>
        /// Destroys the instance.
        /// </summary>
        /// <returns>RP_SUCCESS.</returns>
        public int Destroy()
        {
            // The release result is discarded, so Destroy reports RP_SUCCESS whatever the library
            // returns.
            RP_ReleaseSDK();

            return RP_SUCCESS;
        }

        /// <summary>
        /// Registered by Connect; first selects on the category in unWParam, then on the code in
        /// unLParam, and ignores any pair not listed.
        /// </summary>
        private void fMsgCallback(int nReserved, uint unWParam, uint unLParam)
        {
            // General category: device open and close and the start and end of a document read.
            if( unWParam == RP_MSSG_GENERAL )
            {
                switch( unLParam )
				{
				case RP_MSSG_DEVICE_OPEN:
                    m_EventDelegate(EventType.DEVICE_CONNECTED);
					break;					
				case RP_MSSG_DEVICE_CLOSE:
                    m_EventDelegate(EventType.DEVICE_DISCONNECTED);
					break;	
				case RP_MSSG_DOC_READ_START:
                    m_EventDelegate(EventType.DOCUMENT_READING_START);
					break;	
				case RP_MSSG_DOC_READ_COMPLETE:
                    m_EventDelegate(EventType.DOCUMENT_READING_COMPLETE);
					break;
				} //switch( unLParam )
            }//if( unWParam == RP_MSSG_GENERAL )
            else if( unWParam == RP_MSSG_DOC_DETECT )
            {
				switch( unLParam )
				{
				// Detect-off is received but raises no event.
				case RP_MSSG_DOC_DETECT_OFF:
					break;										
				case RP_MSSG_DOC_DETECT_ON:
                    m_EventDelegate(EventType.DOC_DETECT_ON);
					break;	
				case RP_MSSG_DOC_DETECT_MOVING:
                    m_EventDelegate(EventType.DOC_DETECT_MOVING);
					break;	
				case RP_MSSG_DOC_DETECT_NOTREMOVED:
                    m_EventDelegate(EventType.DOC_DETECT_NOTREMOVED);
					break;	
				case RP_MSSG_DOC_DETECT_TIMEOUT:
                    m_EventDelegate(EventType.DOC_DETECT_TIMEOUT);
					break;	
				case RP_MSSG_DOC_DETECT_ABORT:
                    m_EventDelegate(EventType.DOC_DETECT_ABORT);
					break;	
				// A barcode found during detection raises the event first and then delivers
				// barcode data through GetBarResult.
				case RP_MSSG_DOC_DETECT_BARCODE:
                    m_EventDelegate(EventType.DOC_DETECT_BARCODE);
                    GetBarResult();
					break;	
				} //switch( unLParam )
            }//else if( unWParam == RP_MSSG_DOC_DETECT )
            else if( unWParam == RP_MSSG_OCR )
            {
				switch( unLParam )
				{
				// For OCR, scan, barcode and custom document success the event is raised before
				// the data is fetched and delivered.
				case RP_MSSG_OCR_SUCCESS:
                    m_EventDelegate(EventType.OCR_SUCCESS);
                    GetOCRResult();
					break;										
				case RP_MSSG_OCR_FAIL:
                    m_EventDelegate(EventType.OCR_FAIL);
					break;										
				} //switch( unLParam )
            }//else if( unWParam == RP_MSSG_OCR )
            else if( unWParam == RP_MSSG_SCAN )
            {
				switch( unLParam )
				{
				case RP_MSSG_SCAN_SUCCESS:
                    m_EventDelegate(EventType.SCAN_SUCCESS);
                    GetScanResult();
					break;										
				case RP_MSSG_SCAN_FAIL:
                    m_EventDelegate(EventType.SCAN_FAIL);
					break;										
				} //switch( unLParam )
            }//else if( unWParam == RP_MSSG_SCAN )
            else if( unWParam == RP_MSSG_EDOC )
            {
				switch( unLParam )
				{
				// eDoc success is the reverse: GetRFIDResult delivers its data first and
				// EDOC_SUCCESS follows, so a handler of that event sees m_sRFIDResult already
				// updated.
				case RP_MSSG_EDOC_SUCCESS:
                    GetRFIDResult();
                    m_EventDelegate(EventType.EDOC_SUCCESS);
					break;										
				case RP_MSSG_EDOC_FAIL:
                    m_EventDelegate(EventType.EDOC_FAIL);
					break;	
				case RP_MSSG_EDOC_READING_START:
                    m_EventDelegate(EventType.EDOC_READING_START);
					break;										
				} //switch( unLParam )
            }//else if( unWParam == RP_MSSG_EDOC )
            else if( unWParam == RP_MSSG_BAR )
            {
				switch( unLParam )
				{
				case RP_MSSG_BAR_SUCCESS:
                    m_EventDelegate(EventType.BAR_SUCCESS);
                    GetBarResult();
					break;										
				case RP_MSSG_BAR_FAIL:
                    m_EventDelegate(EventType.BAR_FAIL);
					break;										
				case RP_MSSG_BAR_READING_START:
                    m_EventDelegate(EventType.BAR_READING_START);
					break;										
				} //switch( unLParam )
            }//else if( unWParam == RP_MSSG_BAR )
            else if( unWParam == RP_MSSG_CUSDOC )
            {
				switch( unLParam )
				{
				// Custom document success is followed by GetCusdocResult, which may deliver
				// nothing if the document type or custom type bits do not match.
				case RP_MSSG_CUSDOC_SUCCESS:
                    m_EventDelegate(EventType.CUSDOC_SUCCESS);
                    GetCusdocResult();
					break;										
				case RP_MSSG_CUSDOC_FAIL:
                    m_EventDelegate(EventType.CUSDOC_FAIL);
					break;	
				case RP_MSSG_CUSDOC_READING_START:
                    m_EventDelegate(EventType.CUSDOC_READING_START);
					break;										
				} //switch( unLParam )
            }//else if( unWParam == RP_MSSG_CUSDOC )
        }

		/// <summary>
		/// Delivers the document type, the non-empty MRZ lines and, if parsing succeeds, the parsed
		/// MRZ fields, each through its own data callback; any failing step only skips its own
		/// output.
		/// </summary>
		private int GetOCRResult()
		{
			int nRes;
			int nDocType=0;
			// Each MRZ buffer is 45 bytes and is handed both to RP_GetMRZTextEx and later to
			// RP_ParsingMRZ.
			int nMRZ1Size=45;
			int nMRZ2Size=45;
			int nMRZ3Size=45;
			byte[] bypMRZ1=new byte[nMRZ1Size];
			byte[] bypMRZ2=new byte[nMRZ2Size];
			byte[] bypMRZ3=new byte[nMRZ3Size];

            // DOC_TYPE is delivered only when RP_GetDocType succeeds.
            if( RP_GetDocType(ref nDocType ) == RP_SUCCESS )
            {
				DocType eDocType;
				switch( nDocType )
				{
				case RP_DOC_TYPE_PASSPORT:
					eDocType = DocType.PASSPORT;
					break;
				case RP_DOC_TYPE_VISA:
					eDocType = DocType.VISA;
					break;
				case RP_DOC_TYPE_ID_CARD:
					eDocType = DocType.ID_CARD;
					break;
				case RP_DOC_TYPE_NONE_ICAO:
					eDocType = DocType.NONE_ICAO;
					break;
				case RP_DOC_TYPE_E_PASSPORT:
					eDocType = DocType.E_PASSPORT;
					break;
				case RP_DOC_TYPE_E_ID_CARD:
					eDocType = DocType.E_ID_CARD;
					break;
				// Codes without a case, such as 0, RP_DOC_TYPE_ISO18013 (7) or the KOR codes
				// starting at 65536, become DocType.UNKNOWN.
				default:
					eDocType = DocType.UNKNOWN;
					break;
				}
                m_DataDelegate(DataType.DOC_TYPE, eDocType);                
            }
            
			nRes = RP_GetMRZTextEx( bypMRZ1, bypMRZ2, bypMRZ3);
			if( nRes == RP_SUCCESS )
			{
				// The buffers are fixed size and NUL padded; TrimEnd removes the padding, so a
				// buffer of only NULs becomes an empty string.
				string strMRZ1 = Encoding.ASCII.GetString(bypMRZ1).TrimEnd('\0');
				string strMRZ2 = Encoding.ASCII.GetString(bypMRZ2).TrimEnd('\0');
				string strMRZ3 = Encoding.ASCII.GetString(bypMRZ3).TrimEnd('\0');

				// Empty lines are skipped, so a document with two MRZ lines triggers TEXT_MRZ1 and
				// TEXT_MRZ2 but no TEXT_MRZ3.
				if( strMRZ1.Length > 0 )
				{
                    m_DataDelegate(DataType.TEXT_MRZ1, strMRZ1);
				}
				if( strMRZ2.Length > 0 )
				{
                    m_DataDelegate(DataType.TEXT_MRZ2, strMRZ2);
				}

				if( strMRZ3.Length > 0 )
				{
                    m_DataDelegate(DataType.TEXT_MRZ3, strMRZ3);
				}

				// Parsing runs only after the MRZ text was read successfully and uses the same raw
				// buffers, not the trimmed strings.
				RP_MRZ_INFO_STRUCT  sMrzInfo = new RP_MRZ_INFO_STRUCT();

				nRes = RP_ParsingMRZ( bypMRZ1, bypMRZ2, bypMRZ3, ref sMrzInfo);
				if( nRes == RP_SUCCESS )
				{
					MRZ_INFO_RESULT sMrzInfoResult = new MRZ_INFO_RESULT();
		
					// Every fixed byte array becomes an ASCII string with trailing NULs removed,
					// as with the MRZ lines above.
					sMrzInfoResult.strDocType	= System.Text.Encoding.ASCII.GetString(sMrzInfo.strDocType).TrimEnd('\0'); 
					sMrzInfoResult.strIssuingState= System.Text.Encoding.ASCII.GetString(sMrzInfo.strIssuingState).TrimEnd('\0'); 
					sMrzInfoResult.strName		= System.Text.Encoding.ASCII.GetString(sMrzInfo.strName).TrimEnd('\0'); 
					sMrzInfoResult.strDocNum		= System.Text.Encoding.ASCII.GetString(sMrzInfo.strDocNum).TrimEnd('\0'); 
					sMrzInfoResult.strDocNumCD	= System.Text.Encoding.ASCII.GetString(sMrzInfo.strDocNumCD).TrimEnd('\0'); 
					sMrzInfoResult.strDocNumCDR	= System.Text.Encoding.ASCII.GetString(sMrzInfo.strDocNumCDR).TrimEnd('\0'); 
					sMrzInfoResult.strNationality = System.Text.Encoding.ASCII.GetString(sMrzInfo.strNationality).TrimEnd('\0'); 
					sMrzInfoResult.strBirth		= System.Text.Encoding.ASCII.GetString(sMrzInfo.strBirth).TrimEnd('\0'); 
					sMrzInfoResult.strBirthCD		= System.Text.Encoding.ASCII.GetString(sMrzInfo.strBirthCD).TrimEnd('\0'); 
					sMrzInfoResult.strBirthCDR	= System.Text.Encoding.ASCII.GetString(sMrzInfo.strBirthCDR).TrimEnd('\0'); 
					sMrzInfoResult.strSex			= System.Text.Encoding.ASCII.GetString(sMrzInfo.strSex).TrimEnd('\0'); 
					sMrzInfoResult.strExpiry		= System.Text.Encoding.ASCII.GetString(sMrzInfo.strExpiry).TrimEnd('\0'); 
					sMrzInfoResult.strExpiryCD	= System.Text.Encoding.ASCII.GetString(sMrzInfo.strExpiryCD).TrimEnd('\0'); 
					sMrzInfoResult.strExpiryCDR	= System.Text.Encoding.ASCII.GetString(sMrzInfo.strExpiryCDR).TrimEnd('\0'); 
					sMrzInfoResult.strOptional	= System.Text.Encoding.ASCII.GetString(sMrzInfo.strOptional).TrimEnd('\0'); 
					sMrzInfoResult.strOptionalCD	= System.Text.Encoding.ASCII.GetString(sMrzInfo.strOptionalCD).TrimEnd('\0'); 
					sMrzInfoResult.strOptionalCDR	= System.Text.Encoding.ASCII.GetString(sMrzInfo.strOptionalCDR).TrimEnd('\0'); 
					sMrzInfoResult.strCompositeCD = System.Text.Encoding.ASCII.GetString(sMrzInfo.strCompositeCD).TrimEnd('\0'); 
					sMrzInfoResult.strCompositeCDR= System.Text.Encoding.ASCII.GetString(sMrzInfo.strCompositeCDR).TrimEnd('\0'); 
					sMrzInfoResult.strOptional2 	= System.Text.Encoding.ASCII.GetString(sMrzInfo.strOptional2).TrimEnd('\0'); 
					sMrzInfoResult.strSurname 	= System.Text.Encoding.ASCII.GetString(sMrzInfo.strSurname).TrimEnd('\0'); 
					sMrzInfoResult.strGivenNames 	= System.Text.Encoding.ASCII.GetString(sMrzInfo.strGivenNames).TrimEnd('\0'); 
					sMrzInfoResult.strNationalityEx= System.Text.Encoding.ASCII.GetString(sMrzInfo.strNationalityEx).TrimEnd('\0'); 
					sMrzInfoResult.strBirthEx 	= System.Text.Encoding.ASCII.GetString(sMrzInfo.strBirthEx).TrimEnd('\0'); 
					sMrzInfoResult.strExpiryEx 	= System.Text.Encoding.ASCII.GetString(sMrzInfo.strExpiryEx).TrimEnd('\0'); 
					// The 4-byte native BOOLs were already converted to bool by marshaling and are
					// copied as they are.
					sMrzInfoResult.bPassNumCDR 	= sMrzInfo.bPassNumCDR; 
					sMrzInfoResult.bBirthCDR 		= sMrzInfo.bBirthCDR; 
					sMrzInfoResult.bExpiryCDR 	= sMrzInfo.bExpiryCDR; 
					sMrzInfoResult.bOptionalCDR 	= sMrzInfo.bOptionalCDR; 
					sMrzInfoResult.bCompositeCDR	= sMrzInfo.bCompositeCDR; 

                    m_DataDelegate(DataType.MRZ_INFO_RESULT, sMrzInfoResult);
				}
			}			

			// Always returns RP_SUCCESS; fMsgCallback ignores the result anyway.
			return RP_SUCCESS;
		}

		/// <summary>
		/// Requests the IR, white, UV, MRZ and photo images in that order, each delivered as a
		/// Bitmap under its own DataType only when its request succeeds.
		/// </summary>
		private int GetScanResult()
		{
			// One buffer of RP_RPN_IMG_BMP_SIZE bytes (13,610,038) is shared by all five requests.
			int			nImgSize=RP_RPN_IMG_BMP_SIZE;
			byte[]		pbyImgData = new byte[nImgSize];

			// IR
			if( RP_GetImage( RP_IMG_TYPE_IR, RP_IMG_FORMAT_BMP, pbyImgData, ref nImgSize, 50) == RP_SUCCESS )
			{
				// new Bitmap(Stream) decodes the BMP bytes the library wrote at the start of the
				// buffer.
				MemoryStream asMemStream=new MemoryStream(pbyImgData);

                Bitmap bmImgIR = new Bitmap(asMemStream);

                m_DataDelegate(DataType.IMAGE_IR, bmImgIR);
			}

			// WH
			nImgSize = RP_RPN_IMG_BMP_SIZE;
			// nImgSize is reset to the full capacity before each request because the previous call
			// may have changed it through ref.
			if( RP_GetImage( RP_IMG_TYPE_WH, RP_IMG_FORMAT_BMP, pbyImgData, ref nImgSize, 50) == RP_SUCCESS )
			{
				MemoryStream asMemStream = new MemoryStream(pbyImgData);

				System.Drawing.Bitmap bmImgWH = new Bitmap(asMemStream);

                m_DataDelegate(DataType.IMAGE_WH, bmImgWH);
			}

			// UV
			nImgSize = RP_RPN_IMG_BMP_SIZE;
			if( RP_GetImage( RP_IMG_TYPE_UV, RP_IMG_FORMAT_BMP, pbyImgData, ref nImgSize, 50) == RP_SUCCESS )
			{
				MemoryStream asMemStream=new MemoryStream(pbyImgData);

                Bitmap bmImgUV = new Bitmap(asMemStream);

                m_DataDelegate(DataType.IMAGE_UV, bmImgUV);
			}

			// OCR
			nImgSize = RP_RPN_IMG_BMP_SIZE;
			// The MRZ image is requested as grayscale BMP, the other four as colour BMP.
			if( RP_GetImage( RP_IMG_TYPE_MRZ, RP_IMG_FORMAT_GRAY_BMP, pbyImgData, ref nImgSize, 50) == RP_SUCCESS )
			{
				MemoryStream asMemStream=new MemoryStream(pbyImgData);

                Bitmap bmImgOCR = new Bitmap(asMemStream);

                m_DataDelegate(DataType.IMAGE_OCR, bmImgOCR);
			}

			// Photo
			nImgSize = RP_RPN_IMG_BMP_SIZE;
			if( RP_GetImage( RP_IMG_TYPE_PHOTO, RP_IMG_FORMAT_BMP, pbyImgData, ref nImgSize, 50) == RP_SUCCESS )
			{
				MemoryStream asMemStream=new MemoryStream(pbyImgData);

                Bitmap bmImgPhoto = new Bitmap(asMemStream);

                m_DataDelegate(DataType.IMAGE_PHOTO, bmImgPhoto);
			}

			// Always returns RP_SUCCESS, even when no image could be read.
			return RP_SUCCESS;
		}

		/// <summary>
		/// Collects eDoc check results and raw data groups into m_sRFIDResult and m_armsRFIDData,
		/// delivers them, and then delivers the chip MRZ, face image and fingerprint images based
		/// on the codes for DG1, DG2 and DG3.
		/// </summary>
		private int GetRFIDResult()
		{
			int nBAC=0;
			int nAA=0;
			int nCA=0;
			int nPA=0;
			int nTA=0;

			// Starts as zeros, and zero equals RP_E_PASS_SUCCESS, so if RP_eDoc_GetResult fails
			// the DG1, DG2 and DG3 checks below still see success and attempt their reads.
			int[] pnDGx = new int[16];

            // Both members are replaced before the read, so earlier results are dropped even if
            // this read fails.
            m_sRFIDResult = new RFID_RESULT();
            m_armsRFIDData = new MemoryStream[16];

            if (RP_eDoc_GetResult(pnDGx, ref nBAC, ref nAA, ref nCA, ref nPA, ref nTA) == RP_SUCCESS)
            {
                // Allocated only on success; after a failed RP_eDoc_GetResult, eDGx stays null and
                // EDOC_RESULT is not delivered.
                m_sRFIDResult.eDGx = new RFIDResult[16];

                m_sRFIDResult.eBAC= ConvertRP_E_PASS_RESULT(nBAC);
                m_sRFIDResult.eAA = ConvertRP_E_PASS_RESULT(nAA);
                m_sRFIDResult.eCA = ConvertRP_E_PASS_RESULT(nCA);
                m_sRFIDResult.ePA = ConvertRP_E_PASS_RESULT(nPA);
                m_sRFIDResult.eTA = ConvertRP_E_PASS_RESULT(nTA);

                // Sixteen passes, i = 0 for DG1 through i = 15 for DG16.
                for (int i = 0; i <= 15; i++)
                {
                    m_sRFIDResult.eDGx[i] = ConvertRP_E_PASS_RESULT(pnDGx[i]);

                    if( m_sRFIDResult.eDGx[i] == RFIDResult.SUCCESS )
                    {
                        // Capacity of 65,536 bytes per group; a fresh buffer is allocated for each
                        // successful group.
                        int nReadSize = RP_EDOC_DATA_GROUP_SIZE_MAX;
                        byte[] byReadData = new byte[nReadSize];

                        if (RP_eDoc_GetData(i, byReadData, ref nReadSize) == RP_SUCCESS)
                        {
                            // Only the first nReadSize bytes are written, e.g. a returned size of
                            // 1,200 gives a 1,200-byte stream; readers must seek to 0 first
                            // because Position is left at the end.
                            m_armsRFIDData[i] = new MemoryStream();
                            m_armsRFIDData[i].Write(byReadData, 0, nReadSize);
                        }
                    }

                }

                // m_sRFIDResult is a struct, so the delegate receives a boxed copy; the eDGx array
                // inside it is still the same array object.
                m_DataDelegate(DataType.EDOC_RESULT, m_sRFIDResult);
			}

			// Index 0 is DG1; when it passed, the MRZ read from the chip is delivered as the
			// TEXT_E_MRZ lines.
			if( pnDGx[0] == RP_E_PASS_SUCCESS )
			{
				byte[] bypMRZ1 = new byte[45];
				byte[] bypMRZ2 = new byte[45];
				byte[] bypMRZ3 = new byte[45];

				if(RP_eDoc_GetMRZEx( bypMRZ1, bypMRZ2, bypMRZ3) == RP_SUCCESS )
				{
					string strMRZ1 = System.Text.Encoding.ASCII.GetString(bypMRZ1).TrimEnd('\0');
					string strMRZ2 = System.Text.Encoding.ASCII.GetString(bypMRZ2).TrimEnd('\0');
					string strMRZ3 = System.Text.Encoding.ASCII.GetString(bypMRZ3).TrimEnd('\0');

					// As in GetOCRResult, empty lines after trimming are not delivered.
					if( strMRZ1.Length > 0 )
					{
                        m_DataDelegate(DataType.TEXT_E_MRZ1, strMRZ1);
					}
					if( strMRZ2.Length > 0 )
					{
                        m_DataDelegate(DataType.TEXT_E_MRZ2, strMRZ2);
					}

					if( strMRZ3.Length > 0 )
					{
                        m_DataDelegate(DataType.TEXT_E_MRZ3, strMRZ3);
					}
				}

			}			

			// Index 1 is DG2; when it passed, the chip face image is requested as a BMP.
			if(pnDGx[1]==RP_E_PASS_SUCCESS)
			{
                int nImgSize = RP_RPN_IMG_BMP_SIZE;
                byte[] pbyImgData = new byte[nImgSize];

                if( RP_GetImage( RP_IMG_E_PHOTO, RP_IMG_FORMAT_BMP, pbyImgData, ref nImgSize, 50) == RP_SUCCESS )
				{
                    MemoryStream asMemStream = new MemoryStream(pbyImgData);

                    Bitmap bmImgPhoto = new Bitmap(asMemStream);

                    m_DataDelegate(DataType.IMAGE_E_PHOTO, bmImgPhoto);
				}
			} // end of if(pnDGx[1]==RP_E_PASS_SUCCESS)

			// Index 2 is DG3; when it passed, two fingerprint images are requested, sharing one
			// buffer.
			if(pnDGx[2]==RP_E_PASS_SUCCESS)
			{
                int nImgSize = RP_RPN_IMG_BMP_SIZE;
                byte[] pbyImgData = new byte[nImgSize];

                if( RP_GetImage( RP_IMG_E_FINGER1, RP_IMG_FORMAT_BMP, pbyImgData, ref nImgSize, 50) == RP_SUCCESS )
				{
					MemoryStream asMemStream = new MemoryStream(pbyImgData);
                    Bitmap bmImgFinger1 = new Bitmap(asMemStream);
                    m_DataDelegate(DataType.IMAGE_E_FINGER_1, bmImgFinger1);
				}

                // Reset because the first fingerprint request may have reduced nImgSize through
                // ref.
                nImgSize = RP_RPN_IMG_BMP_SIZE;
				if( RP_GetImage( RP_IMG_E_FINGER2, RP_IMG_FORMAT_BMP, pbyImgData, ref nImgSize, 50) == RP_SUCCESS )
				{
					MemoryStream asMemStream = new MemoryStream(pbyImgData);
                    Bitmap bmImgFinger2 = new Bitmap(asMemStream);
                    m_DataDelegate(DataType.IMAGE_E_FINGER_2, bmImgFinger2);
				}

			} // end of if(pnDGx[2]==RP_E_PASS_SUCCESS)

			// Always returns RP_SUCCESS.
			return RP_SUCCESS;            
		}

		/// <summary>
		/// Builds one BAR_RESULT holding every barcode the library reports and delivers it once;
		/// called both on BAR_SUCCESS and on a barcode seen during document detection.
		/// </summary>
		private int GetBarResult()
		{
			int nBarCnt=0;

			
			// A failed count call or a count of zero delivers nothing.
			if( (RP_GetBarcodeCnt(ref nBarCnt)==RP_SUCCESS) && (nBarCnt>0) )
			{
                BAR_RESULT sBarResult = new BAR_RESULT();
                sBarResult.nBarCnt = nBarCnt;
                sBarResult.sBarInfo = new BAR_INFO[nBarCnt];

				for(int i=0;i<nBarCnt;i++)
				{
					int nBarType=0;
					// The length goes in as the 4096-byte capacity and comes back as the actual
					// data length.
					int nBarDataLen=RP_BAR_MAX_LEN;
					
					byte[] pbyBarData = new byte[RP_BAR_MAX_LEN];
                    if (RP_GetBarcodeData(i, ref (nBarType), pbyBarData, ref (nBarDataLen)) == RP_SUCCESS)
					{
                        BARType eBarType = BARType.UNKNOWN;
                        // Maps a single set bit to its enum member, e.g. QRCODE 0x20000 = 1 << 17
                        // gives (BARType)18 = QRCODE; zero or several bits set leaves UNKNOWN.
                        for (int nBit = 0; nBit < 24; nBit++)
                        {
                            if (nBarType == (1 << nBit))
                                eBarType = (BARType)(nBit + 1);
                        }
                        sBarResult.sBarInfo[i].eBarType = eBarType;

                        // Keeps only the reported length, e.g. 37 bytes out of the 4096-byte
                        // buffer.
                        sBarResult.sBarInfo[i].pbyData = new byte[nBarDataLen];
                        Array.Copy(pbyBarData, sBarResult.sBarInfo[i].pbyData, nBarDataLen);
					}

					// Holds the type name written by RP_GetBarcodeString; the data text goes into
					// pbyBarData.
					byte[] pbyBarType = new byte[4096];
					
					if( RP_GetBarcodeString(i, pbyBarType, pbyBarData) == RP_SUCCESS )
					{
                        sBarResult.sBarInfo[i].strBarType = System.Text.Encoding.ASCII.GetString(pbyBarType).TrimEnd('\0');
                        sBarResult.sBarInfo[i].strBarData = System.Text.Encoding.ASCII.GetString(pbyBarData).TrimEnd('\0');
					}

					int nLeft=0;
					int nTop=0;
					int nRight=0;
					int nBottom = 0;
                    // Each barcode gets its own bounding box; on failure the four positions stay
                    // 0.
                    if (RP_GetBarcodePosition(i, ref (nLeft), ref (nTop), ref (nRight), ref (nBottom)) == RP_SUCCESS)
                    {
                        sBarResult.sBarInfo[i].nPosLeft = nLeft;
                        sBarResult.sBarInfo[i].nPosTop = nTop;
                        sBarResult.sBarInfo[i].nPosRight = nRight;
                        sBarResult.sBarInfo[i].nPosBottom = nBottom;
                    }
				}//end of for(nIndex=0;nIndex<nBarCnt;nIndex++)


                // Delivered once with all barcodes, after the loop finishes.
                m_DataDelegate(DataType.BAR_RESULT, sBarResult);
			}//end of if(RP_GetBarcodeCnt(&nBarCnt)==RP_SUCCESS)
				
			return RP_SUCCESS;
		}

		/// <summary>
		/// Chooses between the KOR path and the ISO18013 path from the native document type and the
		/// cached custom type bits, gathers text fields and four images, and delivers at most one
		/// result object.
		/// </summary>
		private int GetCusdocResult()
		{
            WriteLog(0, "[IN] GetCusdocResult()");
            int nCusdocType = 0;
            CUSDOC_KOR_RESULT sCusdocKorResult = new CUSDOC_KOR_RESULT();
            CUSDOC_RESULT sCusdoc18013Result = new CUSDOC_RESULT();

            int	nDocType = 0;
            int ret = RP_GetDocType( ref nDocType );

            // If the document type cannot be read, the failure is logged, nothing is delivered,
            // and RP_SUCCESS is still returned.
            if (ret != RP_SUCCESS)
            {
                WriteLog(1, "RP_GetDocType() = " + ret);
                return RP_SUCCESS;
            }

			// Any of the four KOR codes enters this branch; the finer KOR type is queried
			// separately below.
			if( (nDocType == RP_DOC_TYPE_CUS_KOR) || 
				(nDocType == RP_DOC_TYPE_CUS_KOR_NATIONAL_ID) ||
				(nDocType == RP_DOC_TYPE_CUS_KOR_DRIVER_LICENSE) ||
				(nDocType == RP_DOC_TYPE_CUS_KOR_PASSPORT) ) 
            {
                int nPersonType = 0;

                // Uses the cached m_sConfig, so the ID_KOR bit must be set there (read at Connect
                // or set by the caller) for KOR data to be fetched.
                if ((m_sConfig.sCustomDocInfo.nCustomDocType & RP_CUSTOM_DOC_TYPE_ID_KOR) == RP_CUSTOM_DOC_TYPE_ID_KOR)
                {
                    sCusdocKorResult.eDocType = CusdocTypeKorean.UNKNOWN;
                    sCusdocKorResult.strDOB = "";
                    sCusdocKorResult.strNumber = "";
                    // nPersonType stays 0 if this call fails.
                    ret = RP_GetCustomDocData_KorIDType(ref (nPersonType));
                    WriteLog(1, "RP_GetCustomDocData_KorIDType() = " + ret);

                    // Only an unrecognised type sets this flag; a failed type query leaves it
                    // false, so nCusdocType becomes 0, the text fields are still requested, but
                    // nothing is delivered because 0 matches neither image block below.
                    bool bFailIDType = false;
                    if (ret == RP_SUCCESS)
                    {
                        if (nPersonType == RP_DOC_TYPE_CUS_KOR_NATIONAL_ID)
                        {
                            sCusdocKorResult.eDocType = CusdocTypeKorean.KOREAN_NATIONAL_ID;
                        }
                        else if (nPersonType == RP_DOC_TYPE_CUS_KOR_DRIVER_LICENSE)
                        {
                            sCusdocKorResult.eDocType = CusdocTypeKorean.KOREAN_DRIVER_LICENSE;
                        }
                        else if (nPersonType == RP_DOC_TYPE_CUS_KOR_PASSPORT)
                        {
                            sCusdocKorResult.eDocType = CusdocTypeKorean.KOREAN_PASSPORT;
                        }
                        else
                        {
                            // External Passport, etc
                            bFailIDType = true;
                        }
                    }

                    if (bFailIDType == false)
                    {
                        // nCusdocType now holds one of the three KOR codes and selects the image
                        // block for the KOR result.
                        nCusdocType = nPersonType;

                        byte[] bypDOB = new byte[(16)];
                        byte[] bypNumber = new byte[(16)];
                        byte[] bypName = new byte[(99)];
                        byte[] bypExpireDay = new byte[9];

                        bool bGenuine = false;
                        // DOB and number are 16-byte buffers and the name 99 bytes; bGenuine comes
                        // back through ref.
                        ret = RP_GetCustomDocData_KorIDEx(bypDOB, bypNumber, bypName, ref (bGenuine));
                        WriteLog(1, "RP_GetCustomDocData_KorIDEx() = " + ret);
                        if (ret == RP_SUCCESS)
                        {
                            sCusdocKorResult.strDOB = Encoding.ASCII.GetString(bypDOB).TrimEnd('\0');
                            sCusdocKorResult.strNumber = Encoding.ASCII.GetString(bypNumber).TrimEnd('\0');
                            // The name alone is decoded as UTF-8; the other fields are ASCII.
                            sCusdocKorResult.strName = Encoding.UTF8.GetString(bypName).TrimEnd('\0');
                            sCusdocKorResult.bGenuine = bGenuine;
                        }

                        // The expiry date is read separately through the generic call into a
                        // 9-byte buffer, independent of whether KorIDEx succeeded.
                        ret = RP_GetCustomDocData(RP_CUS_DATA_TYPE_EXPIRE_DAY, bypExpireDay);
                        WriteLog(1, "RP_GetCustomDocData() = " + ret);
                        if (ret == RP_SUCCESS)
                        {
                            sCusdocKorResult.strExpireDay = Encoding.ASCII.GetString(bypExpireDay).TrimEnd('\0');
                        }


                    }
                }//if( m_sConfig.Get_nCustomDocType() == RP_CUSTOM_DOC_TYPE_ID_KOR)
            }//if( (nDocType == RP_DOC_TYPE_CUS_KOR) || (nDocType == RP_DOC_TYPE_CUS_KOR_NATIONAL_ID) ||(nDocType == RP_DOC_TYPE_CUS_KOR_DRIVER_LICENSE) || (nDocType == RP_DOC_TYPE_CUS_KOR_PASSPORT) ) 

			// ISO18013 documents need the ID_ISO18013 bit (0x08) set in the cached custom type.
			if( (nDocType == RP_DOC_TYPE_ISO18013 ) )
			{
                if ((m_sConfig.sCustomDocInfo.nCustomDocType & RP_CUSTOM_DOC_TYPE_ID_ISO18013) == RP_CUSTOM_DOC_TYPE_ID_ISO18013)
                {
                    // Setting nCusdocType to 7 routes control into the ISO18013 image block below.
                    nCusdocType = nDocType;

                    RP_CUSDATA_ISO18013_STRUCT sISO18013 = new RP_CUSDATA_ISO18013_STRUCT();

                    ret = RP_GetCustomDocData_ISO18013(ref (sISO18013));
                    // On failure only the log is written; the result is still delivered later with
                    // strMRZ null.
                    if (ret != RP_SUCCESS)
                    {
                        WriteLog(1, "RP_GetCustomDocData_ISO18013() = " + ret);
                    }
                    else
                    {
                        sCusdoc18013Result.strMRZ = Encoding.ASCII.GetString(sISO18013.strMRZ).TrimEnd('\0');
                        sCusdoc18013Result.bCheckDigitResult = sISO18013.bCheckDigitResult;
                    }
                }//if( m_sConfig.Get_nCustomDocType() == RP_CUSTOM_DOC_TYPE_ID_ISO18013 )
            }

            // Fetches four images into the KOR result in order IR, white, UV, photo, reusing one
            // buffer and resetting the size before each request.
            if( (nCusdocType == RP_DOC_TYPE_CUS_KOR) || 
				(nCusdocType == RP_DOC_TYPE_CUS_KOR_NATIONAL_ID) ||
				(nCusdocType == RP_DOC_TYPE_CUS_KOR_DRIVER_LICENSE) ||
				(nCusdocType == RP_DOC_TYPE_CUS_KOR_PASSPORT) ) 
            {
                int nImgSize = (RP_RPN_IMG_BMP_SIZE);
                byte[] pbyImgData = new byte[nImgSize];
                int select = RP_IMG_TYPE_ID_IR;

                ret = RP_GetImage(select, RP_IMG_FORMAT_BMP, pbyImgData, ref (nImgSize), 50);
                WriteLog(1, "RP_GetImage(RP_IMG_TYPE_ID_IR) = " + ret);
                if (ret == RP_SUCCESS)
                {
                    MemoryStream asMemStream = new MemoryStream(pbyImgData);
                    sCusdocKorResult.bmImgIR = new Bitmap(asMemStream);
                }

                nImgSize = (RP_RPN_IMG_BMP_SIZE);
                select = RP_IMG_TYPE_ID_WH;
                ret = RP_GetImage(select, RP_IMG_FORMAT_BMP, pbyImgData, ref (nImgSize), 50);
                WriteLog(1, "RP_GetImage(RP_IMG_TYPE_ID_WH) = " + ret);
                if (ret == RP_SUCCESS)
                {
                    MemoryStream asMemStream = new MemoryStream(pbyImgData);
                    sCusdocKorResult.bmImgWH = new Bitmap(asMemStream);
                }

                nImgSize = (RP_RPN_IMG_BMP_SIZE);
                select = RP_IMG_TYPE_ID_UV;
                ret = RP_GetImage(select, RP_IMG_FORMAT_BMP, pbyImgData, ref (nImgSize), 50);
                WriteLog(1, "RP_GetImage(RP_IMG_TYPE_ID_UV) = " + ret);
                if (ret == RP_SUCCESS)
                {
                    MemoryStream asMemStream = new MemoryStream(pbyImgData);
                    sCusdocKorResult.bmImgUV = new Bitmap(asMemStream);
                }

                WriteLog(1, "RP_GetImage(RP_IMG_TYPE_ID_PHOTO)");
                nImgSize = (RP_RPN_IMG_BMP_SIZE);
                select = RP_IMG_TYPE_ID_PHOTO;
                // KOR passports take the photo from the standard RP_IMG_TYPE_PHOTO image; the
                // other KOR types use RP_IMG_TYPE_ID_PHOTO.
                if (nCusdocType == RP_DOC_TYPE_CUS_KOR_PASSPORT)
                {
                    select = RP_IMG_TYPE_PHOTO;
                }

                ret = RP_GetImage(select, RP_IMG_FORMAT_BMP, pbyImgData, ref (nImgSize), 50);
                WriteLog(1, "RP_GetImage(RP_IMG_TYPE_ID_PHOTO) = " + ret);
                if (ret == RP_SUCCESS)
                {
                    MemoryStream asMemStream = new MemoryStream(pbyImgData);
                    sCusdocKorResult.bmImgPhoto = new Bitmap(asMemStream);
                }

                WriteLog(1, "m_DataDelegate(DataType.CUSDOC_KOREAN_RESULT)");

                // Delivered whether or not the individual text and image calls succeeded; failed
                // parts stay null or empty.
                m_DataDelegate(DataType.CUSDOC_KOREAN_RESULT, sCusdocKorResult);
            }

			// Gathers the same four image kinds for the ISO18013 result, using the ID image
			// selectors.
			if( (nCusdocType == RP_DOC_TYPE_ID_CARD) ||
			    (nCusdocType == RP_DOC_TYPE_ISO18013) ) 
			{
                int nImgSize = (RP_RPN_IMG_BMP_SIZE);
                byte[] pbyImgData = new byte[nImgSize];

                ret = RP_GetImage(RP_IMG_TYPE_ID_IR, RP_IMG_FORMAT_BMP, pbyImgData, ref (nImgSize), 50);
                WriteLog(1, "RP_GetImage(RP_IMG_TYPE_ID_IR) = " + ret);
                if (ret == RP_SUCCESS)
                {
                    MemoryStream asMemStream = new MemoryStream(pbyImgData);
                    sCusdoc18013Result.bmImgIR = new Bitmap(asMemStream);
                }

                nImgSize = (RP_RPN_IMG_BMP_SIZE);
                ret = RP_GetImage(RP_IMG_TYPE_ID_WH, RP_IMG_FORMAT_BMP, pbyImgData, ref (nImgSize), 50);
                WriteLog(1, "RP_GetImage(RP_IMG_TYPE_ID_WH) = " + ret);
                if (ret == RP_SUCCESS)
                {
                    MemoryStream asMemStream = new MemoryStream(pbyImgData);
                    sCusdoc18013Result.bmImgWH = new Bitmap(asMemStream);
                }

                nImgSize = (RP_RPN_IMG_BMP_SIZE);
                ret = RP_GetImage(RP_IMG_TYPE_ID_UV, RP_IMG_FORMAT_BMP, pbyImgData, ref (nImgSize), 50);
                WriteLog(1, "RP_GetImage(RP_IMG_TYPE_ID_UV) = " + ret);
                if (ret == RP_SUCCESS)
                {
                    MemoryStream asMemStream = new MemoryStream(pbyImgData);
                    sCusdoc18013Result.bmImgUV = new Bitmap(asMemStream);
                }

                WriteLog(1, "RP_GetImage(RP_IMG_TYPE_ID_PHOTO)");
                nImgSize = (RP_RPN_IMG_BMP_SIZE);

                ret = RP_GetImage(RP_IMG_TYPE_ID_PHOTO, RP_IMG_FORMAT_BMP, pbyImgData, ref (nImgSize), 50);
                WriteLog(1, "RP_GetImage(RP_IMG_TYPE_ID_PHOTO) = " + ret);
                if (ret == RP_SUCCESS)
                {
                    MemoryStream asMemStream = new MemoryStream(pbyImgData);
                    sCusdoc18013Result.bmImgPhoto = new Bitmap(asMemStream);
                }

                WriteLog(1, "m_DataDelegate(DataType.CUSDOC_KOREAN_RESULT)");

                // Delivered with whatever MRZ text and images were obtained.
                m_DataDelegate(DataType.CUSDOC_ISO18013_RESULT, sCusdoc18013Result);

            }//if( (nCusdocType == RP_DOC_TYPE_ID_CARD) || (nCusdocType == RP_DOC_TYPE_ISO18013) ) 

			WriteLog( 0, "[OUT]GetCusdocResult() = RP_SUCCESS");

			// Every path through this method returns RP_SUCCESS.
			return RP_SUCCESS;
		}

        /// <summary>
        /// Translates a native eDoc result code into RFIDResult; any code outside 0 to 7, such as
        /// 9, becomes RFIDResult.ERROR.
        /// </summary>
        private RFIDResult ConvertRP_E_PASS_RESULT(int nRPePassResult)
        {
            RFIDResult eRes;

		    switch( nRPePassResult )
		    {
		    case RP_E_PASS_SUCCESS:
                eRes = RFIDResult.SUCCESS;
			    break;
		    case RP_E_PASS_ERROR:
			    eRes = RFIDResult.ERROR;
			    break;
		    case RP_E_PASS_NOT_POSSIBLE:
			    eRes = RFIDResult.IMPOSSIBLE;
			    break;
		    case RP_E_PASS_EXISTED:
			    eRes = RFIDResult.EXISTED;
			    break;
		    case RP_E_PASS_ERR_READ_DATA:
			    eRes = RFIDResult.ERR_READ_DATA;
			    break;
		    case RP_E_PASS_ERR_NO_DATA:
			    eRes = RFIDResult.ERR_NO_DATA;
			    break;
		    case RP_E_PASS_ERR_DECODE_DATA:
			    eRes = RFIDResult.ERR_DECODE_DATA;
			    break;
		    case RP_E_PASS_ERR_HASH:
			    eRes = RFIDResult.ERR_HASH;
			    break;
		    default:
			    eRes = RFIDResult.ERROR;
			    break;
		    }

            return eRes;
        }
        /// <summary>
        /// Connect the Device
        /// </summary>
        /// <returns>RP_SUCCESS on success, otherwise an error code.</returns>
        public unsafe int Connect(int nReserved)
        {
            // Opens the device, loads its settings into m_sConfig on success and registers
            // fMsgCallback; the nReserved parameter is not passed on, as RP_Connect always gets 0.
            IntPtr hWND;
            
            // A zero window handle is passed to RP_Connect.
            hWND = (IntPtr) 0;

            int nRet = RP_Connect(0, hWND);
            // Configuration is read only after a successful connect, so a failed Connect leaves
            // m_sConfig as Create left it.
            if (nRet == RP_SUCCESS)
                GetSDKConfiguration();

            // The callback is registered even when RP_Connect failed; the delegate is kept in the
            // field so it is not collected.
            m_delMessageCallback = new RP_MessageCallback(fMsgCallback);
            
            int nCbRet = RP_SetMessageCallback(m_delMessageCallback);
            // A connect error takes precedence; otherwise the result of registering the callback
            // is returned.
            return nRet != RP_SUCCESS ? nRet : nCbRet;

        }



        /// <summary>
        /// Disconnect the Device
        /// </summary>
        /// <returns>RP_SUCCESS on success, otherwise an error code.</returns>
        public int Disconnect()
        {
            // Returns the native result unchanged.
            return RP_Disconnect();
        }

        /// <summary>
        /// Get the device serial number
        /// </summary>
	    /// <param name="strDeviceSN">Device Serial Number</param>
        /// <returns>RP_SUCCESS on success, otherwise an error code.</returns>
        public int GetDeviceSN( ref string strDeviceSN)
        {

            // On failure strDeviceSN is left as the caller passed it.
            int nRet;
            // Get Device Serial Number
            byte[] bypDeviceSN = new byte[21];
            // The serial number is read into a 21-byte buffer and decoded as ASCII with trailing
            // NULs removed.
            nRet = RP_GetDeviceSN(bypDeviceSN);
            if (nRet == RP_SUCCESS)
            {
                strDeviceSN = System.Text.Encoding.ASCII.GetString(bypDeviceSN).TrimEnd('\0');
            }

            return nRet;
        }
        
        /// <summary>
        /// Pushes the cached settings first so the library detects with the current m_sConfig, then
        /// starts detection in the cached detect mode.
        /// </summary>
        public int StartDocDetect()
        {
            SetSDKConfiguration();
 
            // The result of SetSDKConfiguration is not checked; only the start call's result is
            // returned.
            return RP_StartDocDetect(m_sConfig.sDocDetectInfo.nMode);
        }

        /// <summary>
        /// Returns the native result unchanged.
        /// </summary>
        public int StopDocDetect()
        {
            return RP_StopDocDetect();
        }

        /// <summary>
        /// Like StartDocDetect, writes m_sConfig to the library before starting the read; results
        /// arrive later through fMsgCallback.
        /// </summary>
        public int ReadDocument()
        {
            SetSDKConfiguration();
            return RP_ReadDoc();
        }

		/// <summary>
		/// Returns the native result unchanged.
		/// </summary>
		public int eDoc_InitTALocalStorage()
		{
			return RP_eDoc_InitTALocalStorage();
		}

		/// <summary>
		/// Builds NUL-terminated char arrays for the certificate file name and, when given, its key
		/// file name; both strings must be non-null since .Length is read from each.
		/// </summary>
		public int eDoc_AddCVCertification(string strCVCertFileName, string strCVCertKeyFileName )
		{
            // One extra slot stays '\0', e.g. a 9-character name gives a 10-element array ending
            // in NUL.
            char[] charFileName = new char[strCVCertFileName.Length + 1];
            char[] charKeyFileName;

            for (int i = 0; i < strCVCertFileName.Length; i++)
            {
                charFileName[i] = strCVCertFileName[i];
            }

            // An empty key file name is passed as null instead of an empty array.
            if (strCVCertKeyFileName.Length == 0)
                return RP_eDoc_AddCVCertification(charFileName, null);


            charKeyFileName = new char[strCVCertKeyFileName.Length + 1];
            for (int i = 0; i < strCVCertKeyFileName.Length; i++)
            {
                charKeyFileName[i] = strCVCertKeyFileName[i];
            }

            return RP_eDoc_AddCVCertification(charFileName, charKeyFileName);
		}

		/// <summary>
		/// Saves an image kept by the library to a file; both enums are cast to the native codes
		/// they equal.
		/// </summary>
		public int SaveImage(ImageType eImgType, ImageFromat eImgFormat, int nComRatio, string strFileName)
		{
            // Appending "\0" gives the native call its terminating NUL.
            char[] charFileName = (strFileName + "\0").ToCharArray();

            return RP_SaveImage((int)eImgType, (int)eImgFormat, nComRatio, charFileName);
		}

		#endregion // CLASS METHODS
	} // public class RealPassSDK
}
