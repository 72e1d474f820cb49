/******************************************************************************

  OSSocket.cs - provides a socket implementation for non-windows OS

  This class closely follows the Microsoft .Net Framework C# System.Net.Sockets.Socket

******************************************************************************/
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceModel;

using Velneto.LorsaTix.OS.Logging;

namespace Velneto.LorsaTix.OS
{
#pragma warning disable 162

/// <summary>
/// Gives one connect/read/write/close interface over three transports: a TCP stream socket, a pair
/// of shared-memory ring buffers with named events, or POSIX message queues. Connect chooses the
/// transport from the address string and stores it in m_ossockettype. Read and Write dispatch on
/// that value. Close releases whatever is open, and the finalizer calls Close.
/// </summary>
[ComVisible( true )]
public class OsSocket
{
   /// <summary>
   /// Explicit offsets fix the layout that is passed by reference to the native time functions:
   /// two 8-byte fields, as on 64-bit Linux.
   /// </summary>
   [ StructLayout( LayoutKind.Explicit, Pack=4 ) ]
   struct TimeVal
   {
      [ FieldOffset( 0 ) ] public long tv_sec;
      [ FieldOffset( 8 ) ] public long tv_usec;
   }

   /// <summary>
   /// Holds an absolute deadline that is passed by reference to clock_gettime, mq_timedsend and
   /// mq_timedreceive. Its two 8-byte fields match TimeVal, but the second field counts nanoseconds
   /// instead of microseconds.
   /// </summary>
   [ StructLayout( LayoutKind.Explicit, Pack=4 ) ]
   struct Timespec
   {
      [ FieldOffset( 0 ) ] public long tv_sec;
      [ FieldOffset( 8 ) ] public long tv_nsec;
   }

   /// <summary>
   /// The offsets give the byte layout that mq_getattr fills in on 64-bit Linux: four 8-byte
   /// fields and four reserved ones, 64 bytes in all. Only mq_msgsize is read here.
   /// </summary>
   [ StructLayout( LayoutKind.Explicit, Pack=4, Size=64 ) ]
   struct mq_attr
   {
      [ FieldOffset( 0 ) ] public long mq_flags;     // message queue flags 
      [ FieldOffset( 8 ) ] public long mq_maxmsg;    // max number of messages
      [ FieldOffset( 16 ) ] public long mq_msgsize;  // max message size
      [ FieldOffset( 24 ) ] public long mq_curmsgs;  // number of messages so far
   }

   /// <summary>
   /// Each value doubles as an index into the per-resource arrays, which are sized Last. Undefined
   /// is 0, Tcpip 1, then SharedMemoryReadOnly 3 through MessageQueueReadWrite 8 and Last 9, so
   /// every array has nine slots. Only the two single-direction slots of each kind are filled; the
   /// ReadWrite modes fill both of them.
   /// </summary>
   enum OsSocketType
   {
      Undefined = 0,
      Tcpip,
      SharedMemoryReadOnly = 3,  
      SharedMemoryWriteOnly,    
      SharedMemoryReadWrite,  // eg: socket created with either 2 shared memory or 2 message queues
      MessageQueueReadOnly,
      MessageQueueWriteOnly,
      MessageQueueReadWrite,  // eg: socket created with either with 1 shared memory and 1 message queue
      Last
   }

   /// <summary>
   /// These are compared with Marshal.GetLastWin32Error after a native call returns -1. 110 is the
   /// Linux errno value a timed queue call reports when its absolute deadline passes.
   /// </summary>
   enum errno
   {
      ECHILD = 10,
      ETIMEDOUT = 110,
   }

   /// <summary>
   /// Record exchanged through the ring buffer's user area. The creating side is expected to fill
   /// u64CreatePid. SharedMemoryConnect reads the record, adds this process's id as u64ConnectPid
   /// and writes it back.
   /// </summary>
   public struct ProcessId
   {
      public UInt64 u64CreatePid;
      public UInt64 u64ConnectPid; 
   }

   /// <summary>
   /// POSIX open flags passed to mq_open. Neither create flag is used, so the named queue must
   /// already exist for the open to succeed.
   /// </summary>
   const int O_RDONLY = 0;
   const int O_WRONLY = 1;

   /// <summary>
   /// Clock id for the system realtime clock. The POSIX timed queue calls measure their absolute
   /// deadlines against this clock, so CalculateTimeSpec reads it.
   /// </summary>
   const int CLOCK_REALTIME = 0;

   /// <summary>
   /// SetLastError=true on these imports lets the errno left by a -1 return be read with
   /// Marshal.GetLastWin32Error.
   /// </summary>
   [ System.Runtime.InteropServices.DllImport( "librt.so.1", SetLastError=true ) ]
   private static extern int clock_gettime( int clk_id, ref Timespec tp );

   [ System.Runtime.InteropServices.DllImport( "libc", SetLastError=true ) ]
   private static extern int gettimeofday( ref TimeVal tp, IntPtr tz );

   /// <summary>
   /// Read calls this with signal 0, which sends nothing and only reports whether the process id
   /// can still be signalled.
   /// </summary>
   [ System.Runtime.InteropServices.DllImport( "libc", SetLastError=true ) ]
   private static extern int kill( Int32 pid, Int32 sig );

   [ System.Runtime.InteropServices.DllImport( "librt.so.1", SetLastError=true ) ]
   private static extern int mq_close( int mqdes );

   /// <summary>
   /// Fills the mq_attr layout declared above. Read and Write use only mq_msgsize, to size receive
   /// buffers and to split outgoing data into messages.
   /// </summary>
   [ System.Runtime.InteropServices.DllImport( "librt.so.1", SetLastError=true ) ]
   private static extern int mq_getattr( int mqdes, ref mq_attr attr );

   /// <summary>
   /// Returns a queue descriptor, or -1 on failure. The Connect branches test for -1.
   /// </summary>
   [ System.Runtime.InteropServices.DllImport( "librt.so.1", SetLastError=true ) ]
   private static extern int mq_open( string name, int oflag );

   /// <summary>
   /// Returns the byte length of the received message, or -1 with errno set, for example to
   /// ETIMEDOUT when abs_timeout passes.
   /// </summary>
   [ System.Runtime.InteropServices.DllImport( "librt.so.1", SetLastError=true ) ]
   private static extern int mq_timedreceive( int mqdes, byte[] msg_ptr, uint msg_len, ref uint msg_prio, ref Timespec abs_timeout );

   [ System.Runtime.InteropServices.DllImport( "librt.so.1", SetLastError=true ) ]
   private static extern int mq_timedsend( int mqdes, byte[] msg_ptr, uint msg_len, uint msg_prio, ref Timespec abs_timeout );

   /// <summary>
   /// Removes the queue's name only. Descriptors that are already open keep working until they are
   /// closed.
   /// </summary>
   [ System.Runtime.InteropServices.DllImport( "librt.so.1", SetLastError=true ) ]
   private static extern int mq_unlink( string name );

   /// <summary>
   /// Set by Connect. Every Read, Write and IsSocketConnected call switches on it, so Read and
   /// Write on an unconnected instance reach their "Unsupported" path.
   /// </summary>
   OsSocketType m_ossockettype;
   /// <summary>
   /// Used only in Tcpip mode. It is null until Connect succeeds and again after Close.
   /// </summary>
   Socket m_socket;
   /// <summary>
   /// Only the SharedMemoryReadOnly and SharedMemoryWriteOnly slots are used: one ring buffer for
   /// incoming data and one for outgoing data.
   /// </summary>
   OsRingBuffer[] m_aosringbuffer;
   /// <summary>
   /// The event arrays use the same two slots as m_aosringbuffer. Each slot holds the named pair
   /// opened for that ring buffer.
   /// </summary>
   OsSync[] m_aossyncOkToRead;  // this event indicate its ok to call Read()
   OsSync[] m_aossyncOkToWrite; // this event indicate its ok to call Write()
   /// <summary>
   /// Connect fills the SharedMemory and MessageQueue single-direction slots from the port string.
   /// Close uses the queue slots again for mq_unlink.
   /// </summary>
   string[] m_astrFilename;
   /// <summary>
   /// Value is in milliseconds. It is the sleep between Busy retries, and also the timeout that
   /// Write passes to SharedMemoryWrite.
   /// </summary>
   int m_i32Timeout;
   /// <summary>
   /// Count of Busy retries, derived in the constructor from m_i32Timeout.
   /// </summary>
   int m_i32Retry;
   /// <summary>
   /// Read checks only the MessageQueueReadOnly slot, once per one-second wait, and clears it when
   /// it returns Cancel.
   /// </summary>
   bool[] m_ablCancel;
   /// <summary>
   /// Message queue descriptors indexed by direction. A value of -1 marks a slot with no open
   /// queue, which Close skips.
   /// </summary>
   int[] m_amqdt;
   /// <summary>
   /// Process id parsed from the queue file name. A value of 0 turns off the liveness check in
   /// Read.
   /// </summary>
   int m_pidt;


   /// <summary>
   /// Sizes every per-resource array to OsSocketType.Last, so an enum value cast to int can index
   /// any of them directly.
   /// </summary>
   public OsSocket()
   {
      m_aosringbuffer = new OsRingBuffer[ (int)OsSocketType.Last ];
      m_aossyncOkToRead = new OsSync[ (int)OsSocketType.Last ];
      m_aossyncOkToWrite = new OsSync[ (int)OsSocketType.Last ];
      m_ossockettype = OsSocketType.Undefined;
      m_i32Timeout = 10;  // default is ten miliseconds
      // 5000 / 10 = 500 retries. Sleeping 10 ms between them gives roughly a five-second limit for
      // Busy ring buffers.
      m_i32Retry = 5000/m_i32Timeout;  // default is 5 seconds
      m_astrFilename = new string[ (int)OsSocketType.Last ];   // message queue or shared memory filename
      m_amqdt = new int[ (int)OsSocketType.Last ];
      m_ablCancel = new bool[ (int)OsSocketType.Last ];

      // Only the queue slots are set to -1, because Close compares just those two slots against -1
      // to decide whether mq_close is needed.
      m_amqdt[ (int)OsSocketType.MessageQueueReadOnly ] = -1;
      m_amqdt[ (int)OsSocketType.MessageQueueWriteOnly ] = -1;
   }

   /// <summary>
   /// release resources before gc collection
   /// </summary>
   ~OsSocket()
   {
      // Close nulls each resource after releasing it, so running it again here after an explicit
      // Close finds nothing left to release.
      Close();
   }

   /// <summary>
   /// Releases the TCP socket, both ring buffers, both event pairs and both queues, each guarded by
   /// a null or -1 check. Connect's failure paths also call it to undo a partial connect.
   /// Afterwards the arrays are null, so the instance cannot connect again.
   /// </summary>
   public void Close()
   {
      if( m_socket != null )
      {
         try
         {
            // Shutdown comes before Close so both directions end before the handle is released. A
            // failed shutdown, as when the peer is gone, is only logged; the socket is closed anyway.
            m_socket.Shutdown(SocketShutdown.Both);
         }
         catch( Exception ex )
         {
            OsLog.WriteMessage( ex.Message, Logging.Level.Error );
         }
         finally
         {
            m_socket.Close();
            m_socket = null;
         }
      }

      // Both slots are checked because the ReadWrite shared-memory mode fills both, while a
      // single-direction mode fills only one.
      if( m_aosringbuffer != null )
      {
         if( m_aosringbuffer[ (int)OsSocketType.SharedMemoryReadOnly ] != null )
         {
            m_aosringbuffer[ (int)OsSocketType.SharedMemoryReadOnly ].Close();
            m_aosringbuffer[ (int)OsSocketType.SharedMemoryReadOnly ] = null;
         }

         if( m_aosringbuffer[ (int)OsSocketType.SharedMemoryWriteOnly ] != null )
         {
            m_aosringbuffer[ (int)OsSocketType.SharedMemoryWriteOnly ].Close();
            m_aosringbuffer[ (int)OsSocketType.SharedMemoryWriteOnly ] = null;
         }

         m_aosringbuffer = null;
      }

      if( m_aossyncOkToRead != null )
      {
         if( m_aossyncOkToRead[ (int)OsSocketType.SharedMemoryReadOnly ] != null )
         {
            m_aossyncOkToRead[ (int)OsSocketType.SharedMemoryReadOnly ].EventClose();
            m_aossyncOkToRead[ (int)OsSocketType.SharedMemoryReadOnly ] = null;
         }

         if( m_aossyncOkToRead[ (int)OsSocketType.SharedMemoryWriteOnly ] != null )
         {
            m_aossyncOkToRead[ (int)OsSocketType.SharedMemoryWriteOnly ].EventClose();
            m_aossyncOkToRead[ (int)OsSocketType.SharedMemoryWriteOnly ] = null;
         }

         m_aossyncOkToRead = null;
      }

      if( m_aossyncOkToWrite != null )
      {
         if( m_aossyncOkToWrite[ (int)OsSocketType.SharedMemoryReadOnly ] != null )
         {
            m_aossyncOkToWrite[ (int)OsSocketType.SharedMemoryReadOnly ].EventClose();
            m_aossyncOkToWrite[ (int)OsSocketType.SharedMemoryReadOnly ] = null;
         }

         if( m_aossyncOkToWrite[ (int)OsSocketType.SharedMemoryWriteOnly ] != null )
         {
            m_aossyncOkToWrite[ (int)OsSocketType.SharedMemoryWriteOnly ].EventClose();
            m_aossyncOkToWrite[ (int)OsSocketType.SharedMemoryWriteOnly ] = null;
         }

         m_aossyncOkToWrite = null;
      }

      // For each open queue, the name is unlinked before the descriptor is closed. POSIX keeps the
      // queue itself alive until every descriptor on it is closed. Return values of both calls are
      // ignored.
      if( m_amqdt != null )
      {
         if( m_amqdt[ (int)OsSocketType.MessageQueueReadOnly ] != -1 )
         {
            if( m_astrFilename[ (int)OsSocketType.MessageQueueReadOnly ] != null
              && m_astrFilename[ (int)OsSocketType.MessageQueueReadOnly ].Length > 0 )
            {
               mq_unlink( m_astrFilename[ (int)OsSocketType.MessageQueueReadOnly ] );
               m_astrFilename[ (int)OsSocketType.MessageQueueReadOnly ]= null;
            }
            mq_close( m_amqdt[ (int)OsSocketType.MessageQueueReadOnly ]);
            m_amqdt[ (int)OsSocketType.MessageQueueReadOnly ] = 0;
         }

         if( m_amqdt[ (int)OsSocketType.MessageQueueWriteOnly ] != -1 )
         {
            if( m_astrFilename[ (int)OsSocketType.MessageQueueWriteOnly ] != null
              && m_astrFilename[ (int)OsSocketType.MessageQueueWriteOnly ].Length > 0 )
            {
               mq_unlink( m_astrFilename[ (int)OsSocketType.MessageQueueWriteOnly ] );
               m_astrFilename[ (int)OsSocketType.MessageQueueWriteOnly ]= null;
            }
            mq_close( m_amqdt[ (int)OsSocketType.MessageQueueWriteOnly ]);
            m_amqdt[ (int)OsSocketType.MessageQueueWriteOnly ] = 0;
         }

         // m_ablCancel is cleared together with the descriptor array, so later Close calls skip
         // this whole block.
         m_amqdt = null;
         m_ablCancel = null;
      }
   }

   //http://msdn.microsoft.com/en-us/library/system.net.sockets.socket.connect.aspx
   public OsStatus.OsSts Connect( string a_strAddress, string a_strPort )
   {
      // The address acts as a selector. "@MESSAGEQUEUE" and "@SHAREDMEMORY" pick the local
      // transports and treat a_strPort as one or two file names. Any other address, including null
      // or empty, is taken as a TCP host with a numeric port. Message queue and shared memory
      // failures have already run Close before Fail is returned.
      if( a_strAddress == "@MESSAGEQUEUE" )
      {
         // The port string is split on ';'. For example, "out.q;in.q" makes "out.q" the write name
         // and "in.q" the read name. A string without ';' yields a single element and takes the
         // single-name branch.
         string[] aMsgQName = a_strPort.Split(';');
         if( (aMsgQName == null) || (aMsgQName.Length < 2)  )  // this is done to keep backward compatibility
         {
            string strFileName = Path.GetFileName( a_strPort );

            // A single name must have a non-empty file part, because its first character chooses
            // the direction. A name starting with 'r' is the peer's read side, so this side writes
            // to it: "/tmp/rchan" gives "rchan" and MessageQueueWriteOnly. Any other name makes
            // this side the reader.
            if( strFileName[0] == 'r' ) // if filename starts with r, it is for read-only
            {
               m_ossockettype = OsSocketType.MessageQueueWriteOnly;
            }
            else
            {
               m_ossockettype = OsSocketType.MessageQueueReadOnly;
            }

            m_astrFilename[ (int)m_ossockettype ] = a_strPort;
         }
         else
         {
            // ReadWrite mode fills both slots, so Connect opens two queues and Read and Write each
            // use their own descriptor.
            m_ossockettype = OsSocketType.MessageQueueReadWrite;

            m_astrFilename[ (int)OsSocketType.MessageQueueWriteOnly ] = aMsgQName[0];
            m_astrFilename[ (int)OsSocketType.MessageQueueReadOnly ] = aMsgQName[1];
         }
      }
      else if( a_strAddress == "@SHAREDMEMORY" )
      {
         string[] aSharedMemName = a_strPort.Split(';');
         if( (aSharedMemName == null) || (aSharedMemName.Length < 2)  )  // this is done to keep backward compatibility
         {
            string strFileName = Path.GetFileName( a_strPort );

            // Same direction rule as for queues: a leading 'r' makes this side the writer of that
            // ring buffer, and any other name makes it the reader.
            if( strFileName[0] == 'r' ) // if filename starts with r, it is for read-only
            {
               m_ossockettype = OsSocketType.SharedMemoryWriteOnly;
            }
            else
            {
               m_ossockettype = OsSocketType.SharedMemoryReadOnly;
            }

            m_astrFilename[ (int)m_ossockettype ] = a_strPort;
         }
         else
         {
            // Both ring buffers are connected below: slot 4 for writing and slot 3 for reading.
            m_ossockettype = OsSocketType.SharedMemoryReadWrite;

            m_astrFilename[ (int)OsSocketType.SharedMemoryWriteOnly ] = aSharedMemName[0];
            m_astrFilename[ (int)OsSocketType.SharedMemoryReadOnly ] = aSharedMemName[1];
         }
      }
      else
      {
         // Establish the type of socket we will be using.
         m_ossockettype = OsSocketType.Tcpip;
      }

      switch( m_ossockettype )
      {
         case OsSocketType.Tcpip:
         {
            // Any address that did not match a marker lands here, so this is where a null or empty
            // address is rejected.
            if( string.IsNullOrEmpty(a_strAddress) )
            {
               Logging.OsLog.WriteMessage( "Null argument: a_strAddress", Level.Error );
               return OsStatus.OsSts.Fail;
            }

            if( string.IsNullOrEmpty(a_strPort) )
            {
               Logging.OsLog.WriteMessage("Null argument: a_strPort", Level.Error);
               return OsStatus.OsSts.Fail;
            }

            try
            {
               // The stream is an IPv4 TCP socket. A host name passed to Connect is resolved by
               // the socket library.
               m_socket=new Socket(AddressFamily.InterNetwork,
                                   SocketType.Stream,
                                   ProtocolType.Tcp);
               
               // Convert.ToInt32 throws on a non-numeric or out-of-range port, and the catch below
               // turns that into Fail like any connect error.
               m_socket.Connect( a_strAddress, Convert.ToInt32( a_strPort ) );
            }
            catch( Exception ex )
            {
               Logging.OsLog.WriteMessage( "Unable to connect to socket: " + a_strAddress + ":" + a_strPort );
               Logging.OsLog.WriteMessage( ex.Message, Logging.Level.Error );
               // The half-built socket is closed and nulled, so a later Read or Write reports
               // "Must connect" instead of using it.
               if( m_socket != null )
               {
                  m_socket.Close();
               }
               m_socket = null;
               return OsStatus.OsSts.Fail;
            }

            return OsStatus.OsSts.Success;
         }

         case OsSocketType.SharedMemoryReadOnly:
         case OsSocketType.SharedMemoryWriteOnly:
         {
            return SharedMemoryConnect( m_ossockettype );
         }

         case OsSocketType.SharedMemoryReadWrite:
         {
            // The read ring buffer is connected first. If that fails, the write side is never
            // attempted and the failure status is returned as is.
            OsStatus.OsSts osSts = SharedMemoryConnect( OsSocketType.SharedMemoryReadOnly );
            if( osSts != OsStatus.OsSts.Success )
            {
               return osSts;
            }

            return SharedMemoryConnect( OsSocketType.SharedMemoryWriteOnly );
         }

         case OsSocketType.MessageQueueReadOnly:
         {
            // POSIX message queue names must start with '/', so one is prefixed to the value
            // OsFile.PathSplit returns.
            string msgQName = "/" + OsFile.PathSplit( m_astrFilename[ (int)OsSocketType.MessageQueueReadOnly ] );
            string sz;

            try
            {
               sz = m_astrFilename[ (int)OsSocketType.MessageQueueReadOnly ];
               // The process id is cut out of the file name. For "chan_pid4321.q", removing up to
               // and including "_pid" leaves "4321.q", and cutting at '.' leaves "4321", which
               // parses to 4321.
               sz = sz.Remove( 0, sz.IndexOf("_pid") + 4 ); 
               sz = sz.Remove( sz.IndexOf('.') );
               m_pidt =  Int32.Parse( sz ); 
            }
            catch
            {
               // A name without "_pid" or '.', or with non-numeric digits, throws during parsing.
               // The pid then stays 0, which skips the parent check in Read.
               m_pidt = 0;
            }

            if( Logging.OsLog.IsDebug() )
            {
               Logging.OsLog.WriteDebugMessage( "a_szAddr............................................" + a_strAddress );
               Logging.OsLog.WriteDebugMessage( "a_szPort............................................" + a_strPort );
               Logging.OsLog.WriteDebugMessage( "m_aszFilename[OsSocketType.MessageQueueReadOnly]...." + msgQName );
               Logging.OsLog.WriteDebugMessage( "pid................................................." + m_pidt );
            }

            try
            {
               // The queue is opened read-only without a create flag, so it must already exist. A
               // missing queue yields -1.
               m_amqdt[ (int)OsSocketType.MessageQueueReadOnly ] = mq_open( msgQName, O_RDONLY );
            }
            catch( DllNotFoundException ex )
            {
               Logging.OsLog.WriteMessage( "mq_open read threw DllNotFoundException exception..." );
               Logging.OsLog.WriteMessage(ex.Message, Logging.Level.Error);
               // Thrown exceptions are mapped to -1, so the single check below handles both a
               // failed open and a missing native library.
               m_amqdt[ (int)OsSocketType.MessageQueueReadOnly ] = -1;
            }
            catch( Exception ex )
            {
               Logging.OsLog.WriteMessage(ex.Message, Logging.Level.Error);
               Logging.OsLog.WriteMessage( "mq_open read threw exception..." );
               Logging.OsLog.WriteMessage( "Confirm that message queues are available for this kernel, and then reboot..." );
               m_amqdt[ (int)OsSocketType.MessageQueueReadOnly ] = -1;
            }

            if( m_amqdt[ (int)OsSocketType.MessageQueueReadOnly ] == -1 )
            {
               Logging.OsLog.WriteMessage( "mq_open read failed..." );
               Logging.OsLog.WriteMessage( "Confirm that message queues are available for this kernel, and then reboot..." );
               Close();
               return OsStatus.OsSts.Fail;
            }

            try
            {
               // The name is unlinked as soon as the descriptor is open. The open queue stays
               // usable through the descriptor, and errors from the unlink are ignored.
               mq_unlink( msgQName );
            }
            catch
            { }

            return OsStatus.OsSts.Success;
         }

         case OsSocketType.MessageQueueWriteOnly:
         {
            string msgQName =  "/" + OsFile.PathSplit( m_astrFilename[ (int)OsSocketType.MessageQueueWriteOnly ] );
            string sz;

            try
            {
               sz = m_astrFilename[ (int)OsSocketType.MessageQueueReadOnly ];
               sz = sz.Remove( 0, sz.IndexOf("_pid") + 4 ); 
               sz = sz.Remove( sz.IndexOf('.') );
               // m_pidt is read only by Read, so in write-only mode this value matters only for
               // logging.
               m_pidt =  Int32.Parse( sz ); 
            }
            catch
            {
               m_pidt = 0;
            }

            if( Logging.OsLog.IsDebug() )
            {
               Logging.OsLog.WriteDebugMessage( "a_szAddr............................................" + a_strAddress );
               Logging.OsLog.WriteDebugMessage( "a_szPort............................................" + a_strPort );
               Logging.OsLog.WriteDebugMessage( "m_aszFilename[OsSocketType.MessageQueueWriteOnly]..." + msgQName );
               Logging.OsLog.WriteDebugMessage( "pid................................................." + m_pidt );
            }

            try
            {
               // The queue is opened write-only, and it must already exist. Failure is handled the
               // same way as in the read branch.
               m_amqdt[ (int)OsSocketType.MessageQueueWriteOnly ] = mq_open( msgQName, O_WRONLY );
            }
            catch( Exception ex )
            {
               Logging.OsLog.WriteMessage(ex.Message, Logging.Level.Error);
               Logging.OsLog.WriteMessage( "mq_open write threw exception..." );
               Logging.OsLog.WriteMessage( "Confirm that message queues are available for this kernel, and then reboot..." );
               m_amqdt[ (int)OsSocketType.MessageQueueWriteOnly ] = -1;
            }

            if( m_amqdt[ (int)OsSocketType.MessageQueueWriteOnly ] == -1 )
            {
               Logging.OsLog.WriteMessage( "mq_open write failed..." );
               Logging.OsLog.WriteMessage( "Confirm that message queues are available for this kernel, and then reboot..." );
               Close();
               return OsStatus.OsSts.Fail;
            }

            try
            {
               mq_unlink( msgQName );
            }
            catch
            { } 

            return OsStatus.OsSts.Success;
         }

         case OsSocketType.MessageQueueReadWrite:
         {
            string msgQReadName = "/" + OsFile.PathSplit( m_astrFilename[ (int)OsSocketType.MessageQueueReadOnly ] );
            string msgQWriteName = "/" + OsFile.PathSplit( m_astrFilename[ (int)OsSocketType.MessageQueueWriteOnly ] );
            string sz;

            try
            {
               sz = m_astrFilename[ (int)OsSocketType.MessageQueueReadOnly ];
               sz = sz.Remove( 0, sz.IndexOf("_pid") + 4 );
               sz = sz.Remove( sz.IndexOf('.') );
               m_pidt = Int32.Parse(sz);
            }
            catch
            {
               m_pidt = 0;
            }

            if( Logging.OsLog.IsDebug() )
            {
               Logging.OsLog.WriteDebugMessage("a_szAddr............................................" + a_strAddress);
               Logging.OsLog.WriteDebugMessage("a_szPort............................................" + a_strPort);
               Logging.OsLog.WriteDebugMessage("m_aszFilename[OsSocketType.MessageQueueReadOnly]...." + msgQReadName);
               Logging.OsLog.WriteDebugMessage("m_aszFilename[OsSocketType.MessageQueueWriteOnly]..." + msgQWriteName);
               Logging.OsLog.WriteDebugMessage("pid................................................." + m_pidt);
            }

            try
            {
               // The read queue is opened and unlinked before the write queue is opened. If the
               // write open fails, Close also closes the read descriptor that is already open.
               m_amqdt[(int)OsSocketType.MessageQueueReadOnly] = mq_open(msgQReadName, O_RDONLY);
            }
            catch (System.Exception ex)
            {
               Logging.OsLog.WriteMessage(ex.Message, Logging.Level.Error);
               Logging.OsLog.WriteMessage("mq_open read threw exception...");
               Logging.OsLog.WriteMessage("Confirm that message queues are available for this kernel, and then reboot...");
               m_amqdt[(int)OsSocketType.MessageQueueReadOnly] = -1;
            }

            if (m_amqdt[(int)OsSocketType.MessageQueueReadOnly] == -1)
            {
               Logging.OsLog.WriteMessage("mq_open read failed...");
               Logging.OsLog.WriteMessage("Confirm that message queues are available for this kernel, and then reboot...");
               Close();
               return OsStatus.OsSts.Fail;
            }

            try
            {
               mq_unlink(msgQReadName);
            }
            catch
            { }

            try
            {
               m_amqdt[(int)OsSocketType.MessageQueueWriteOnly] = mq_open(msgQWriteName, O_WRONLY);
            }
            catch (System.Exception ex)
            {
               Logging.OsLog.WriteMessage(ex.Message, Logging.Level.Error);
               Logging.OsLog.WriteMessage("mq_open write threw exception...");
               Logging.OsLog.WriteMessage("Confirm that message queues are available for this kernel, and then reboot...");
               m_amqdt[(int)OsSocketType.MessageQueueWriteOnly] = -1;
            }

            if (m_amqdt[(int)OsSocketType.MessageQueueWriteOnly] == -1)
            {
               Logging.OsLog.WriteMessage("mq_open write failed...");
               Logging.OsLog.WriteMessage("Confirm that message queues are available for this kernel, and then reboot...");
               Close();
               return OsStatus.OsSts.Fail;
            }

            try
            {
               mq_unlink(msgQWriteName);
            }
            catch
            { }

            return OsStatus.OsSts.Success;
         }
      }

      Logging.OsLog.WriteMessage( "Unsupported..." + m_ossockettype, Level.Error );
      return OsStatus.OsSts.Fail;
   }

   //http://msdn.microsoft.com/en-us/library/system.net.sockets.socket.receive.aspx
   // Receive(Byte[], Int32, Int32, SocketFlags, SocketError) - Timeout support
   public OsStatus.OsSts Read( byte[] a_abData, int a_i32Offset, int a_i32Size, ref int a_pi32Bytes, int a_i32Timeout )
   {
      uint u32Priority = 0;
      mq_attr queueAttr = new mq_attr();
      Timespec MsgTimeSpec = new Timespec();

      switch( m_ossockettype )
      {
         case OsSocketType.Tcpip:
         {
            if( m_socket == null )
            {
               Logging.OsLog.WriteMessage("Must connect a socket first before read" );
               return OsStatus.OsSts.Fail;
            }

            try
            {
               bool willBlock;

               // Wait for a chance to do a non-blocking Poll
               willBlock = m_socket.Poll((a_i32Timeout * 1000), SelectMode.SelectRead);

               // Check for bytes.
               int queuedBytes = m_socket.Available;

               // No queued bytes with Poll true means the peer closed the connection. With Poll
               // false, IsSocketConnected probes the link. Every lost-connection case throws into
               // the catch below and ends as ProcessExited.
               if( queuedBytes == 0 )
               {
                  // Check to see if we're still connected.
                  if( !m_socket.Connected || willBlock || !IsSocketConnected() )
                  {
                     throw new Exception("Lost socket connection.");
                  }

                  return OsStatus.OsSts.Timeout;
               }
               else
               {
                  // Cap queued bytes to the requested size.
                  if( queuedBytes > a_i32Size )
                  {
                     queuedBytes = a_i32Size;
                  }

                  // Retrieve those bytes into the byte array.
                  SocketError result;
                  // The out SocketError overload reports socket errors through result instead of
                  // throwing them, so the switch below classifies them.
                  a_pi32Bytes = m_socket.Receive( a_abData, a_i32Offset, queuedBytes, SocketFlags.Partial, out result );

                  // Check the results.
                  switch( result )
                  {
                     case SocketError.Success:
                     case SocketError.WouldBlock:
                     {
                        // We're good. Check for data loss from the initial Poll to the final Receive.
                        if( a_pi32Bytes != queuedBytes )
                           Logging.OsLog.WriteMessage ("LOST DATA: Receive() didn't match Poll()" );
                        break;
                     }

                     default:
                     {
                        throw new Exception( "Lost socket connection: " + result );
                     }
                  }
               }
            }
            catch( Exception ex )
            {
               // Every failure in the TCP path returns ProcessExited, not Fail, so the caller
               // treats it as a dead connection.
               Logging.OsLog.WriteMessage(ex.Message, Logging.Level.Error);
               Logging.OsLog.WriteMessage("VERY BAD: EXITING SOCKET THREAD AND APP..." );
               return OsStatus.OsSts.ProcessExited;
            }

            return OsStatus.OsSts.Success;
         }

         case OsSocketType.SharedMemoryReadOnly:
         case OsSocketType.SharedMemoryReadWrite:
         {
            // ReadWrite mode also reads here. SharedMemoryRead always uses the read ring buffer in
            // slot 3.
            return SharedMemoryRead( a_abData, a_i32Offset, a_i32Size, ref a_pi32Bytes, a_i32Timeout );
         }

         case OsSocketType.MessageQueueReadOnly:
         case OsSocketType.MessageQueueReadWrite:
         {
            int i32Timeout;
            // A negative timeout means wait without limit. Otherwise the budget is at least 10000
            // ms: a request of 2500 becomes 10000, while 30000 stays 30000.
            if( a_i32Timeout < 0 )
            {
               i32Timeout = Int32.MaxValue;
            }
            else
            {
                i32Timeout = a_i32Timeout < 10000 ? 10000 : a_i32Timeout;
            }

            byte[] buf;
            int sts;

            while( true )
            {
               // The cancel flag is checked before every one-second wait, so a cancel takes effect
               // within about a second. The flag is cleared so the next Read starts normally.
               if( m_ablCancel[ (int)OsSocketType.MessageQueueReadOnly ] )
               {
                  Logging.OsLog.WriteMessage("Socket read canceled...");
                  m_ablCancel[ (int)OsSocketType.MessageQueueReadOnly ] = false;
                  return OsStatus.OsSts.Cancel;
               }

               // A nonzero result from kill(pid, 0) means the process can no longer be signalled,
               // so the read ends as ProcessExited.
               if( m_pidt != 0 && kill( m_pidt, 0 ) != 0 )  // zero is for checking
               {
                  Logging.OsLog.WriteMessage("Our parent process has died..." );
                  return OsStatus.OsSts.ProcessExited;
               }

               // Each pass spends 1000 ms of the budget. With 10000 the loop runs ten one-second
               // receives, and the eleventh pass sees 0 left and returns Timeout. The log text
               // names mq_timedsend, but this is the receive path.
               if( i32Timeout < 1000 )
               {
                  Logging.OsLog.WriteMessage("mq_timedsend timeout..." + a_i32Timeout);
                  return OsStatus.OsSts.Timeout;
               }
               i32Timeout -= 1000;

               // The attributes are re-read on every pass so the buffer below follows the queue's
               // current mq_msgsize.
               sts = mq_getattr( m_amqdt[ (int)OsSocketType.MessageQueueReadOnly ], ref queueAttr );
               if (sts == -1)
               {
                  Logging.OsLog.WriteMessage("mq_getattr failed...");
                  return OsStatus.OsSts.Fail;
               }

               // The deadline is absolute: one second after the current realtime clock value.
               CalculateTimeSpec(ref MsgTimeSpec, 1000);

               buf = null;
               try
               {
                  // when shared memory is using message queue, there is enough message queue attribute on socket connect, 
                  // and the message size on the actual message needs to refresh every reads. otherwise, we can use the first snapshot of queue attribute.
                  int size = ( queueAttr.mq_msgsize > a_i32Size ? (int)queueAttr.mq_msgsize : a_i32Size );
                  buf = new byte[ size ];
                  // POSIX mq_receive fails when the buffer is smaller than mq_msgsize, so the
                  // buffer is the larger of that and a_i32Size. For example, mq_msgsize 8192 with
                  // a_i32Size 1024 allocates 8192 bytes.
                  sts = mq_timedreceive( m_amqdt[ (int)OsSocketType.MessageQueueReadOnly ], buf, (uint)size, ref u32Priority, ref MsgTimeSpec);
               }
               catch (System.Exception ex)
               {
                  Logging.OsLog.WriteMessage(ex.Message, Logging.Level.Error);
                  Logging.OsLog.WriteMessage("mq_timedreceive threw an exception...");
                  sts = -1;
               }

               if (sts == -1)
               {
                  // ETIMEDOUT only ends the current one-second slice. The loop then goes back to
                  // the cancel, parent and budget checks. Any other errno, or an exception,
                  // returns Fail.
                  int errorno = Marshal.GetLastWin32Error();
                  if ( errorno == (int)errno.ETIMEDOUT )
                  {
                     continue;
                  }

                  Logging.OsLog.WriteMessage("mq_timedreceive failed...");
                  return OsStatus.OsSts.Fail;
               }
               break;
            }

            if( buf != null )
            {
               // The whole message of sts bytes is copied, so a_abData must have room for it after
               // a_i32Offset. That can exceed a_i32Size when mq_msgsize is larger.
               System.Array.ConstrainedCopy( buf, 0, a_abData, a_i32Offset, sts );
            }
            a_pi32Bytes = sts; 
            return OsStatus.OsSts.Success;
         }
      }

      Logging.OsLog.WriteMessage( "Unsupported..." + m_ossockettype, Level.Error );
      return OsStatus.OsSts.Fail;
   }

   //http://msdn.microsoft.com/en-us/library/system.net.sockets.socket.receive.aspx
   // Send(Byte[], Int32, Int32, SocketFlags, SocketError) - Timeout support
   public OsStatus.OsSts Write( byte[] a_abData, int a_i32Offset, int a_i32Size, ref int a_pi32Bytes )
   {
      mq_attr queueAttr = new mq_attr();
      Timespec MsgTimeSpec = new Timespec();

      switch( m_ossockettype )
      {
         case OsSocketType.Tcpip:
         {
            if( m_socket == null )
            {
               Logging.OsLog.WriteMessage("Must connect a socket first before write" );
               return OsStatus.OsSts.Fail;
            }

            try
            {
              // Send returns the number of bytes accepted by the socket, which is stored directly
              // in a_pi32Bytes.
              a_pi32Bytes = m_socket.Send(a_abData, a_i32Offset, a_i32Size, SocketFlags.None);
            }
            catch (SocketException ex)
            {
               int errorno = ex.NativeErrorCode;
            
              // Would-block is logged and the call returns Success with a_pi32Bytes left as it
              // was.
              if (errorno.Equals((int)SocketError.WouldBlock))
              {
                  // Socket is still connected, but the send would block
                  Logging.OsLog.WriteMessage("Still Connected, but the Send would block" );
              }
              else
              {
                  // Any socket error other than would-block is reported as ProcessExited, matching
                  // how Read reports lost connections.
                  Logging.OsLog.WriteMessage("Disconnected: error code " + ex.NativeErrorCode );
                  return OsStatus.OsSts.ProcessExited;
              }
            }
            return OsStatus.OsSts.Success;
         }

         case OsSocketType.SharedMemoryWriteOnly:
         case OsSocketType.SharedMemoryReadWrite:
         {
            // Write has no timeout parameter, so shared memory writes get m_i32Timeout, 10 ms by
            // default, as their wait budget.
            return SharedMemoryWrite( a_abData, a_i32Offset, a_i32Size, ref a_pi32Bytes, m_i32Timeout );
         }
         case OsSocketType.MessageQueueWriteOnly:
         case OsSocketType.MessageQueueReadWrite:
         {
            int sts;

            // mq_msgsize is read once per call and used as the size of every chunk.
            sts = mq_getattr( m_amqdt[ (int)OsSocketType.MessageQueueWriteOnly ], ref queueAttr );
            if (sts == -1)
            {
               Logging.OsLog.WriteMessage("mq_getattr failed...");
               return OsStatus.OsSts.Fail;
            }

            // 0xFFFFFFFF asks CalculateTimeSpec for a deadline one year ahead. It is computed
            // once, so every chunk of this call shares it.
            CalculateTimeSpec( ref MsgTimeSpec, 0xFFFFFFFF );

            // One buffer sized to the whole payload is reused. Each chunk is copied to index 0,
            // and only its first size bytes are sent.
            byte[] buf = new byte[a_i32Size];

            // The payload is sent as consecutive messages of at most mq_msgsize bytes. 10000 bytes
            // with mq_msgsize 4096 become 4096, 4096 and 1808. A zero-size write skips the loop
            // and returns Success with 0 bytes.
            for( long i = 0; i < a_i32Size; i += queueAttr.mq_msgsize )
            {
               long size;

               if (a_i32Size - i <= queueAttr.mq_msgsize)
               {
                  size = a_i32Size - i;
               }
               else
               {
                  size = queueAttr.mq_msgsize;
               }

               try
               {
                  Array.ConstrainedCopy (a_abData, a_i32Offset + (int)i, buf, 0, (int)size);
                  // Every chunk is sent with priority 1, so chunks of one call queue in order
                  // behind each other.
                  sts = mq_timedsend (m_amqdt[ (int)OsSocketType.MessageQueueWriteOnly ], buf, (uint)size, 1, ref MsgTimeSpec);

               }
               catch (System.Exception ex)
               {
                  Logging.OsLog.WriteMessage(ex.Message, Logging.Level.Error);
                  Logging.OsLog.WriteMessage("mq_timedsend threw an exception...");
                  sts = -1;
               }

               if (sts == -1)
               {
                  int errorno = Marshal.GetLastWin32Error();
                  // Chunks sent before a timeout or failure stay in the queue, and a_pi32Bytes is
                  // not updated on these returns.
                  if (errorno == (int)errno.ETIMEDOUT)
                  {
                     Logging.OsLog.WriteMessage("mq_timedsend timeout...0xFFFFFFFF");
                     return OsStatus.OsSts.Timeout;
                  }

                  Logging.OsLog.WriteMessage("mq_timedsend failed...");
                  return OsStatus.OsSts.Fail;
               }
            }

            // Success is reported only after every chunk has been queued, and the count is always
            // the full request.
            a_pi32Bytes = a_i32Size;
            return OsStatus.OsSts.Success;
         }
      }

      Logging.OsLog.WriteMessage( "Unsupported..." + m_ossockettype, Level.Error );
      return OsStatus.OsSts.Fail;
   }

   /// <summary>
   /// Runs the connect handshake for one direction. It attaches to the ring buffer, reads the
   /// creator's ProcessId from the user area, and writes it back with this process's id. It then
   /// opens the two named events, attaches the creator's pid to the event this side waits on, and
   /// sets the event the peer waits on. ReadWrite mode calls it once per direction.
   /// </summary>
   OsStatus.OsSts SharedMemoryConnect( OsSocketType a_ossockettype )
   {
      if( a_ossockettype != OsSocketType.SharedMemoryReadOnly && a_ossockettype != OsSocketType.SharedMemoryWriteOnly )
      {
         Logging.OsLog.WriteMessage( "This only create either readonly or writeonly shared memory socket type" );
         return OsStatus.OsSts.Fail;
      }

      // Create the shared memory ring buffer for this session
      m_aosringbuffer[ (int)a_ossockettype ] = new OsRingBuffer();

      if( m_aosringbuffer[ (int)a_ossockettype ] == null )
      {
         Logging.OsLog.WriteMessage( "Failed to create ringbuffer..." );
         return OsStatus.OsSts.Fail;
      }

      {
         // The second argument is true only for the write side, which tells the ring buffer which
         // direction this end uses.
         OsStatus.OsSts osSts = m_aosringbuffer[ (int)a_ossockettype ].Connect( m_astrFilename[ (int)a_ossockettype ], a_ossockettype == OsSocketType.SharedMemoryWriteOnly );
         if( osSts != OsStatus.OsSts.Success )
         {
        	 OsLog.WriteMessage("RingBuffer.Connect failed: " + osSts);
            Close();
            return OsStatus.OsSts.Fail;
         }
      }

      int i32Size = 0;
      ProcessId ProcessId = new ProcessId();

      {
         object objTemp = new object();
         // The read is tried m_i32Retry + 1 times. A Busy result sleeps m_i32Timeout and retries,
         // so 500 retries allow about five seconds. A Busy result on the last attempt, or any
         // other non-Success status, fails the connect.
         for( int retry=m_i32Retry; retry >= 0; retry-- )
         {
            OsStatus.OsSts osSts = m_aosringbuffer[ (int)a_ossockettype ].UserAreaRead( ref objTemp, typeof(ProcessId), ref i32Size );
            if( osSts == OsStatus.OsSts.Busy && retry > 0 )
            {
               Thread.Sleep( m_i32Timeout );
               continue;
            }

            if( osSts != OsStatus.OsSts.Success )
            {
               Logging.OsLog.WriteMessage( "RingBuffer.UserAreaRead failed: " + osSts );
               Close();
               return OsStatus.OsSts.Fail;
            }
            break;
         }

         // UserAreaRead fills objTemp with a boxed ProcessId, which is unboxed here.
         ProcessId = (ProcessId)objTemp;
      }

      // This process's id goes into u64ConnectPid. u64CreatePid keeps the value just read, and the
      // whole record is written back with the same Busy retry rule.
      ProcessId.u64ConnectPid = (UInt64)System.Diagnostics.Process.GetCurrentProcess().Id;
      for( int retry=m_i32Retry; retry >= 0; retry-- )
      {
         OsStatus.OsSts osSts = m_aosringbuffer[ (int)a_ossockettype ].UserAreaWrite( ProcessId, OsMem.SizeOf(ProcessId), ref i32Size );
         if( osSts == OsStatus.OsSts.Busy && retry > 0 )
         {
            Thread.Sleep( m_i32Timeout );
            continue;
         }

         if( osSts != OsStatus.OsSts.Success )
         {
            Logging.OsLog.WriteMessage( "RingBuffer.UserAreaWrite failed: " + osSts );
            Close();
            return OsStatus.OsSts.Fail;
         }
         break;
      }

      m_aossyncOkToRead[ (int)a_ossockettype ] = new OsSync();
      if( m_aossyncOkToRead[ (int)a_ossockettype ] == null )
      {
         Logging.OsLog.WriteMessage( "Failed to create OsSync..." );
         return OsStatus.OsSts.Fail;
      }

      // Event names come from the file name before its first '.'. For example, "/tmp/chan.shm"
      // gives "chanEventOkToRead" and "chanEventOkToWrite", and both ends derive the same names
      // from the same file.
      string strFilename = Path.GetFileName( m_astrFilename[ (int)a_ossockettype ] );
      string[] strArray = strFilename.Split('.');
      {
         OsStatus.OsSts osSts = m_aossyncOkToRead[ (int)a_ossockettype ].EventOpen( strArray[0] + "EventOkToRead" );
         if( osSts != OsStatus.OsSts.Success )
         {
            Logging.OsLog.WriteMessage( "OsSync.EventOpen failed: " + osSts );
            Close();
            return OsStatus.OsSts.Fail;
         }
      }

      m_aossyncOkToWrite[ (int)a_ossockettype ] = new OsSync();
      if( m_aossyncOkToWrite[ (int)a_ossockettype ] == null )
      {
         Logging.OsLog.WriteMessage( "Failed to create OsSync..." );
         return OsStatus.OsSts.Fail;
      }

      {
         OsStatus.OsSts osSts = m_aossyncOkToWrite[ (int)a_ossockettype ].EventOpen( strArray[0] + "EventOkToWrite" );
         if( osSts != OsStatus.OsSts.Success )
         {
            Logging.OsLog.WriteMessage( "OsSync.EventOpen failed: " + osSts );
            Close();
            return OsStatus.OsSts.Fail;
         }
      }

      // Include this connected process id to the event objects
      {
         OsStatus.OsSts osSts;
         // The creator's pid is attached to the event this side later waits on: OkToWrite for a
         // writer, OkToRead for a reader.
         if( a_ossockettype == OsSocketType.SharedMemoryWriteOnly )
         {
            osSts = m_aossyncOkToWrite[ (int)a_ossockettype ].EventIncludeProcessId( ProcessId.u64CreatePid );
         }
         else
         {
            osSts = m_aossyncOkToRead[ (int)a_ossockettype ].EventIncludeProcessId( ProcessId.u64CreatePid );
         }
         if( osSts != OsStatus.OsSts.Success )
         {
            Logging.OsLog.WriteMessage( "OsSync.EventIncludeProcessId failed: " + osSts );
            Close();
            return OsStatus.OsSts.Fail;
         }
      }

      // Send signal that we are ready to read or write from ring buffer
      {
         OsStatus.OsSts osSts;
         // The event the peer waits on is set. A writer sets OkToRead and a reader sets OkToWrite,
         // so the peer can proceed once this side is attached.
         if( a_ossockettype == OsSocketType.SharedMemoryWriteOnly )
         {
            osSts = m_aossyncOkToRead[ (int)a_ossockettype ].EventSet();
         }
         else
         {
            osSts = m_aossyncOkToWrite[ (int)a_ossockettype ].EventSet();
         }
         if( osSts != OsStatus.OsSts.Success )
         {
            Logging.OsLog.WriteMessage( "OsSync.EventSet failed: " + osSts );
            Close();
            return OsStatus.OsSts.Fail;
         }
      }

      return OsStatus.OsSts.Success;
   }

   /// <summary>
   /// Reads from the ring buffer in slot 3 until data arrives, the event wait times out or fails,
   /// or Busy retries run out. The Busy retry count resets whenever the reader has to wait for
   /// data, so only back-to-back Busy results use it up.
   /// </summary>
   OsStatus.OsSts SharedMemoryRead( byte[] a_abData, int a_i32Offset, int a_i32Size, ref int a_pi32Bytes, int a_i32Timeout )
   {
      int i32Retry = m_i32Retry;
      int i32ReadSize = 0;

      if( m_aosringbuffer[ (int)OsSocketType.SharedMemoryReadOnly ] == null )
      {
         Logging.OsLog.WriteMessage( "Must connect a shared memory first before write" );
         return OsStatus.OsSts.Fail;
      }

      // The start time is recorded once so every wait gets only the part of a_i32Timeout that is
      // left.
      DateTime dtNow = DateTime.Now;

      while( i32Retry >= 0 )
      {
         OsStatus.OsSts osSts = m_aosringbuffer[ (int)OsSocketType.SharedMemoryReadOnly ].Read( a_abData, a_i32Offset, a_i32Size, ref a_pi32Bytes, ref i32ReadSize);
         switch( osSts )
         {
            case OsStatus.OsSts.Success:
            {
               if( i32ReadSize == 0 )
               {
                  // reset event as fifo has enough new data roomspace
                  m_aossyncOkToWrite[ (int)OsSocketType.SharedMemoryReadOnly ].EventSet();
               }
               // a_pi32Bytes has been filled by the ring buffer Read call.
               return OsStatus.OsSts.Success;
            }

            case OsStatus.OsSts.NoData:
            {
               // The retry count is reset because no data is not contention. Only consecutive Busy
               // results should use it up.
               i32Retry = m_i32Retry;

               int newTimeout;
               // -1 is passed to EventWait unchanged. Any other value is reduced by the time
               // already spent: 2000 ms with 500 ms elapsed waits 1500 ms.
               if( a_i32Timeout == -1 )
               {
                  newTimeout = a_i32Timeout;
               }
               else
               {
                  TimeSpan ts = DateTime.Now - dtNow;
                  newTimeout =  a_i32Timeout - (int)ts.TotalMilliseconds;
               }

               // wait for new data is available
               osSts = m_aossyncOkToRead[ (int)OsSocketType.SharedMemoryReadOnly ].EventWait( newTimeout );
               // The event fired, so the loop reads the ring buffer again.
               if( osSts == OsStatus.OsSts.Success )
               {
                  continue;
               }

               if( osSts == OsStatus.OsSts.Timeout )
               {
                  return OsStatus.OsSts.Timeout;
               }

               // ProcessExited from the wait is returned as Fail without a log entry. Other
               // failure statuses are logged first.
               if( osSts != OsStatus.OsSts.ProcessExited )
               {
                  OsLog.WriteMessage( "Event Failed " + osSts );
               }

               return OsStatus.OsSts.Fail;
            }

            case OsStatus.OsSts.Busy:
            {
               // Busy results sleep m_i32Timeout each, up to m_i32Retry times in a row, and then
               // the read fails.
               if( i32Retry <= 0 )
               {
                  OsLog.WriteMessage( "Retry " +  i32Retry + " for the busy RingBuffer.Read()" );
                  return OsStatus.OsSts.Fail;
               }
               i32Retry -= 1;

               Thread.Sleep( m_i32Timeout );
               continue;
            }
         }

         // Any ring buffer status other than Success, NoData or Busy ends the read as Fail.
         OsLog.WriteMessage( "RingBuffer.Read failed..." );
         return OsStatus.OsSts.Fail;
      }
      return OsStatus.OsSts.Fail;
   }

   /// <summary>
   /// Writes the whole request into the ring buffer in slot 4, possibly over several partial
   /// writes. After each write it sets OkToRead, and when the buffer is full it waits on OkToWrite
   /// for room. The wait budget, a_i32Timeout, counts from the start of the call.
   /// </summary>
   OsStatus.OsSts SharedMemoryWrite( byte[] a_abData, int a_i32Offset, int a_i32Size, ref int a_pi32Bytes, int a_i32Timeout )
   {
      int i32Retry = m_i32Retry;
      int i32TempBytesWritten = 0;
      int i32BytesWritten = 0;

      if( m_aosringbuffer[ (int)OsSocketType.SharedMemoryWriteOnly ] == null )
      {
         Logging.OsLog.WriteMessage( "Must connect a shared memory first before write" );
         return OsStatus.OsSts.Fail;
      }

      DateTime dtNow = DateTime.Now;

      while( i32Retry >= 0 )
      {
         // The offset and length advance past the bytes already written, so each retry sends only
         // the rest.
         OsStatus.OsSts osSts = m_aosringbuffer[ (int)OsSocketType.SharedMemoryWriteOnly ].Write( a_abData, a_i32Offset + i32TempBytesWritten, a_i32Size - i32TempBytesWritten, ref i32BytesWritten);
         switch( osSts )
         {
             case OsStatus.OsSts.Success:
                 {
                     i32Retry = m_i32Retry;

                     // signal data written is available
                     m_aossyncOkToRead[(int)OsSocketType.SharedMemoryWriteOnly].EventSet();

                     // Partial writes are accumulated. Writing 1000 bytes where the ring buffer
                     // takes 600 leaves 400, and the next pass writes from offset + 600.
                     i32TempBytesWritten += i32BytesWritten;
                     if (i32TempBytesWritten < a_i32Size)
                     {
                         // When bytes remain, the code jumps to the NoData handling to wait for
                         // OkToWrite before writing the rest.
                         goto case OsStatus.OsSts.NoData;
                     }
                     // The full count is reported only once every byte is in the ring buffer.
                     a_pi32Bytes = i32TempBytesWritten;
                     return OsStatus.OsSts.Success;
                 }

            case OsStatus.OsSts.NoData:
            {
               i32Retry = m_i32Retry;

               int newTimeout;
               if( a_i32Timeout == -1 )
               {
                  newTimeout = a_i32Timeout;
               }
               else
               {
                  TimeSpan ts = DateTime.Now - dtNow;
                  // The remaining budget is measured from the start of the whole write, not from
                  // the last partial write.
                  newTimeout =  a_i32Timeout - (int)ts.TotalMilliseconds;
               }

               // wait for some new room for fifo to write new data 
               osSts = m_aossyncOkToWrite[ (int)OsSocketType.SharedMemoryWriteOnly ].EventWait( newTimeout );
               if( osSts == OsStatus.OsSts.Success )
               {
                  continue;
               }

               if( osSts == OsStatus.OsSts.Timeout )
               {
                  return OsStatus.OsSts.Timeout;
               }

               if( osSts != OsStatus.OsSts.ProcessExited )
               {
                  OsLog.WriteMessage( "Event Failed " + osSts );
               }

               return OsStatus.OsSts.Fail;
            }

            case OsStatus.OsSts.Busy:
            {
               // Busy results sleep m_i32Timeout each, up to m_i32Retry times in a row. The
               // counter resets after any successful write or wait.
               if( i32Retry <= 0 )
               {
                  OsLog.WriteMessage( "Retry " + i32Retry + " for the busy RingBuffer.Write()");
                  return OsStatus.OsSts.Fail;
               }
               i32Retry -= 1;

               Thread.Sleep( m_i32Timeout );
               continue;
            }
         }

         OsLog.WriteMessage( "RingBuffer.Write failed..." );
         return OsStatus.OsSts.Fail;
      }
      return OsStatus.OsSts.Fail;
   }

   //http://social.microsoft.com/Forums/en-US/csharpgeneral/thread/4a6fb016-5cf6-4c2c-8bd5-09f25f99cd61
   bool IsSocketConnected()
   {
      bool isConnected = true;

      switch( m_ossockettype )
      {
         case OsSocket.OsSocketType.Tcpip:
         {
            if( m_socket == null )
            {
               Logging.OsLog.WriteMessage( "Null argument: m_socket", Level.Error );
               return false;
            }

            // Detect if client disconnected
            bool blockMode = m_socket.Blocking;
            try
            {
               byte[] tmp = new byte[1];
               // Non-blocking mode keeps the probe from stalling. The original blocking mode is
               // restored in the finally block whatever happens.
               m_socket.Blocking = false;

               // Send data packet of zero size using non-blocking mode 'None'...
               SocketError errorCode;
               // A zero-length send moves no data but still reports an error once the connection
               // is broken. Success and WouldBlock both count as connected.
               m_socket.Send( tmp, 0, 0, SocketFlags.None, out errorCode );
               switch( errorCode )
               {
                  case SocketError.Success:
                  case SocketError.WouldBlock:
                     break;

                  default:
                  {
                     Logging.OsLog.WriteMessage( "Socket error: " + errorCode, Level.Error );
                     isConnected = false;
                     break;
                  }
               }
            }
            catch( SocketException ex )
            {
               int errorno = ex.NativeErrorCode;

               // Would-block means the connection is still up.
               if (errorno.Equals((int)SocketError.WouldBlock))   
               {
                  Logging.OsLog.WriteMessage( "Still Connected, but the Send would block" );
                  isConnected = true;
               } 
               else
               {
                  Logging.OsLog.WriteMessage( "Disconnected: error code  " + ex.NativeErrorCode );
                  isConnected = false;
               }
            }
            finally
            {
               m_socket.Blocking = blockMode;
            }
            break;
         }

         case OsSocket.OsSocketType.SharedMemoryReadOnly:
         case OsSocket.OsSocketType.SharedMemoryWriteOnly:
         case OsSocket.OsSocketType.SharedMemoryReadWrite:
            break;

         default:
         {
            Logging.OsLog.WriteMessage( "Unrecognized m_eossockettype: " + m_ossockettype, Level.Error );
            return false;
         }
      }

      return isConnected;
   }

   /// <summary>
   /// Writes into a_timespecResult an absolute realtime deadline a_u32Delta milliseconds from now.
   /// The value 0xFFFFFFFF means now plus 31536000 seconds, which is 365 days, with 0 nanoseconds.
   /// On Windows or an unrecognised OS it only logs and leaves a_timespecResult unchanged.
   /// </summary>
   void CalculateTimeSpec( ref Timespec a_timespecResult, uint a_u32Delta )
   {
      if( OsCfg.IsWindows() )
      {
         Logging.OsLog.WriteMessage( "Unsupported OS..." );
         return;
      }
      else if( OsCfg.IsLinux() )
      {
         Timespec currentTimespec = new Timespec();

         currentTimespec.tv_sec = 0;
         currentTimespec.tv_nsec = 0;

         // The return value is not checked. The fields are zeroed beforehand, so a failed call
         // leaves a time of 0.
         clock_gettime( CLOCK_REALTIME, ref currentTimespec );

         if( a_u32Delta == 0xFFFFFFFF )
         {
            a_timespecResult.tv_sec = currentTimespec.tv_sec + 31536000; // add a year into the future
            a_timespecResult.tv_nsec = 0;
         }
         else
         {
            a_timespecResult = currentTimespec;
            // The delay is split into whole seconds and leftover nanoseconds. For 1500 ms that is
            // 1 second plus 500000000 ns. For 1000 ms it is 1 second plus 0 ns.
            int i32TempSec = (int)a_u32Delta/1000;
            int i32TempNanoSec = (int)((a_u32Delta - i32TempSec*1000)*1000000);

            // Nanoseconds must stay below one billion. If the clock's tv_nsec is 700000000 and
            // 500000000 is added, the sum reaches 1.2 billion, so tv_sec gains 2 and tv_nsec
            // becomes 200000000.
            if( a_timespecResult.tv_nsec + i32TempNanoSec < 1000000000 )
            {
               a_timespecResult.tv_sec += i32TempSec;
               a_timespecResult.tv_nsec += i32TempNanoSec;
            }
            else
            {
               a_timespecResult.tv_sec += i32TempSec + 1;
               a_timespecResult.tv_nsec = a_timespecResult.tv_nsec + i32TempNanoSec - 1000000000;
            }
         }
      }
      else if( OsCfg.IsMacOsX() )
      {
         Timespec currentTimespec = new Timespec();
         TimeVal currentTimeval = new TimeVal();

         currentTimeval.tv_sec = 0;
         currentTimeval.tv_usec = 0;

         // gettimeofday gives microseconds, which are multiplied by 1000 to fill the nanosecond
         // field. The deadline arithmetic below matches the Linux branch.
         gettimeofday( ref currentTimeval, IntPtr.Zero );

         currentTimespec.tv_sec = currentTimeval.tv_sec;
         currentTimespec.tv_nsec = currentTimeval.tv_usec * 1000;

         if( a_u32Delta == 0xFFFFFFFF )
         {
            a_timespecResult.tv_sec = currentTimespec.tv_sec + 31536000; // add a year into the future
            a_timespecResult.tv_nsec = 0;
         }
         else
         {
            a_timespecResult = currentTimespec;
            int i32TempSec = (int)a_u32Delta/1000;
            int i32TempNanoSec = (int)((a_u32Delta - i32TempSec*1000)*1000000);

            if( a_timespecResult.tv_nsec + i32TempNanoSec < 1000000000 )
            {
               a_timespecResult.tv_sec += i32TempSec;
               a_timespecResult.tv_nsec += i32TempNanoSec;
            }
            else
            {
               a_timespecResult.tv_sec += i32TempSec + 1;
               a_timespecResult.tv_nsec = a_timespecResult.tv_nsec + i32TempNanoSec - 1000000000;
            }
         }
      }
      else
      {
         Logging.OsLog.WriteMessage( "Unsupported OS..." );
         return;
      }
   }
}

#pragma warning restore 162
}
