/*
 * Holds plain data snapshots of game, player, port and combat state. Each snapshot is built from
 * live game objects by a constructor, compared field by field with IsEqual, and turned into bytes
 * and back with WriteTo and ReadFrom. BinaryWriter and BinaryReader carry no field tags, so a
 * class's WriteTo and ReadFrom must touch the same fields in the same order with the same types,
 * or every later read shifts. The port and fight snapshots write a header first and then only the
 * section that the header selects, so the reader must pick the section from that same header
 * value. Several numbers are narrowed to bytes, and some byte fields pack flags into bits that
 * read-only properties decode. Four classes here only hold fields and have no constructor logic or
 * serialization of their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Xna.Framework.Graphics;

namespace At
{
    // game screen info

    public class RemoteGameScreenInfo
    {
        /// <summary>
        /// Wealth and Money stay full Int32 values, while every other field is one byte, so WriteTo
        /// emits exactly 4 + 4 + 12 = 20 bytes and ReadFrom consumes exactly 20.
        /// </summary>
        public int Wealth;
        public int Money;
        public byte Cargo;
        public byte CurSpeed;        
        
        /// <summary>
        /// Good0 to Good2 copy Goods[0] to Goods[2] and the three attack slots copy Attacks[0] to
        /// Attacks[2], so the source player must have at least three entries in each list or the
        /// constructor throws on the index.
        /// </summary>
        public byte Good0;        
        public byte Good1;
        public byte Good2;
        
        /// <summary>
        /// ArtefactMask is copied as a byte and compared and sent unchanged; nothing in this class
        /// reads its individual bits.
        /// </summary>
        public byte ArtefactMask;
        
        public byte Attack0_level;
        public byte Attack0_type;
        
        public byte Attack1_level;
        public byte Attack1_type;
        
        public byte Attack2_level;
        public byte Attack2_type;

        /// <summary>
        /// Leaves every field zero, giving an empty snapshot for ReadFrom to fill.
        /// </summary>
        public RemoteGameScreenInfo()
        {
        }

        /// <summary>
        /// Each (byte) cast keeps only the low eight bits in an unchecked context, so the snapshot
        /// assumes each narrowed value fits 0 to 255; for example a Cargo of 300 would be stored as
        /// 44.
        /// </summary>
        public RemoteGameScreenInfo( HumanPlayer p )
        {
            Wealth = p.Wealth;
            Money = p.Money;
            Cargo = (byte)p.Cargo;
            // Stores the moves still left this turn as speed minus tiles already moved, e.g.
            // GetSpeed() 5 with 2 tile moves gives 3.
            CurSpeed = (byte)( p.GetSpeed() - p.TileMovesInThisTurn );
            Good0 = (byte)p.Goods[0];
            Good1 = (byte)p.Goods[1];
            Good2 = (byte)p.Goods[2];
            ArtefactMask = (byte)p.ArtefactMask;
            Attack0_level = (byte)p.Attacks[0].level;
            Attack1_level = (byte)p.Attacks[1].level;
            Attack2_level = (byte)p.Attacks[2].level;
            Attack0_type = (byte)p.Attacks[0].type;
            Attack1_type = (byte)p.Attacks[1].type;
            Attack2_type = (byte)p.Attacks[2].type;
        }

        /// <summary>
        /// Compares all fourteen fields and returns false at the first difference; i is read
        /// without a null check, so it must not be null. This is an ordinary method, so == and
        /// collections do not call it.
        /// </summary>
        public bool IsEqual( RemoteGameScreenInfo i )
        {
            return i.Wealth == Wealth &&
                i.Money == Money &&
                i.Cargo == Cargo &&
                i.CurSpeed == CurSpeed &&
                i.Good0 == Good0 &&
                i.Good1 == Good1 &&
                i.Good2 == Good2 &&
                i.ArtefactMask == ArtefactMask &&
                i.Attack0_level == Attack0_level &&
                i.Attack0_type == Attack0_type &&
                i.Attack1_level == Attack1_level &&
                i.Attack1_type == Attack1_type &&
                i.Attack2_level == Attack2_level &&
                i.Attack2_type == Attack2_type;
        }

        /// <summary>
        /// Writes the two ints as 4-byte little-endian values and then the twelve bytes one byte
        /// each; this order is the layout ReadFrom expects, so a field added here must be added at
        /// the same place there.
        /// </summary>
        public void WriteTo( BinaryWriter w )
        {
            w.Write( Wealth );
            w.Write( Money );
            w.Write( Cargo );
            w.Write( CurSpeed );
            w.Write( Good0 );
            w.Write( Good1 );
            w.Write( Good2 );
            w.Write( ArtefactMask );
            w.Write( Attack0_level );
            w.Write( Attack0_type );
            w.Write( Attack1_level );
            w.Write( Attack1_type );
            w.Write( Attack2_level );
            w.Write( Attack2_type );                    
        }

        /// <summary>
        /// Reads back in exactly WriteTo's order. If the stream holds fewer than 20 bytes, the
        /// BinaryReader throws EndOfStreamException partway through, leaving the fields before that
        /// point already overwritten.
        /// </summary>
        public void ReadFrom( BinaryReader r )
        {
            Wealth = r.ReadInt32();
            Money = r.ReadInt32();
            Cargo = r.ReadByte();
            CurSpeed = r.ReadByte();
            Good0 = r.ReadByte();
            Good1 = r.ReadByte();
            Good2 = r.ReadByte();
            ArtefactMask = r.ReadByte();
            Attack0_level = r.ReadByte();
            Attack0_type = r.ReadByte();
            Attack1_level = r.ReadByte();
            Attack1_type = r.ReadByte();
            Attack2_level = r.ReadByte();
            Attack2_type = r.ReadByte();
        }
    };

    // moving cloud

    public class RemoteMovingCloud
    {
        /// <summary>
        /// Holds only a float start time and the two float components dx and dy; nothing in this
        /// class fills, compares or serializes them.
        /// </summary>
        public float move_start_time;
        public float dx;
        public float dy;
    }

    // player info

    public class RemotePlayerInfo
    {
        /// <summary>
        /// The id and position come from a Player, and the position is narrowed to Int16, so
        /// coordinates must stay within -32768 to 32767 to survive the cast.
        /// </summary>
        public UInt32 id;
        public Int16 x;
        public Int16 y;
        /// <summary>
        /// icon and mask are written with BinaryWriter.Write(string), which rejects null, so both
        /// must be set before WriteTo; their on-wire length varies with the text because each is
        /// length-prefixed.
        /// </summary>
        public string icon;
        public string mask;        
        /// <summary>
        /// mask_color travels as its 32-bit PackedValue and is compared with Color's == operator.
        /// </summary>
        public Color mask_color;

        /// <summary>
        /// Packs four things into one byte: bits 0-3 hold the displayed level, bits 4-5 the icon
        /// size in units of 128, bit 6 is set for a non-human player with attacks, and bit 7 marks
        /// a monster. The constructor encodes it and the four properties below decode it.
        /// </summary>
        public byte level;

        /// <summary>
        /// Reads the low nibble, so only levels 0 to 15 come back as they were stored.
        /// </summary>
        public byte Level { get { return (byte)(level & 0xf); } }
        public bool IsMonster { get { return (level & 0x80) != 0; } }
        /// <summary>
        /// Requires both bit 7 and bit 6, so only a monster with at least one attack reports true;
        /// a non-monster, non-human player with attacks gets 0x40 and still reads false.
        /// </summary>
        public bool ShowLevel { get { return (level & 0xc0) == 0xc0; } }
        /// <summary>
        /// Takes bits 4-5 and multiplies by 128, so only 0, 128, 256 and 384 can be represented;
        /// e.g. a level byte of 0x20 gives 2 * 128 = 256.
        /// </summary>
        public int IconSize { get { return ((level >> 4) & 3) * 128; } }

        public RemotePlayerInfo()
        {
        }

        /// <summary>
        /// Worked example: a Monster with DisplayLevel 3, at least one attack and icon size 256
        /// gives 3 + 0x80 = 0x83, then 0xC3 after bit 6, then 0xE3 after the size bits, which
        /// decodes to Level 3, IsMonster true, ShowLevel true and IconSize 256.
        /// </summary>
        public RemotePlayerInfo( Player p )
        {
            id = p.Id;
            x = (Int16)p.ShipX;
            y = (Int16)p.ShipY;
            icon = p.MapIcon;
            mask = p.MapIconMask;
            mask_color = p.MapIconMaskColor;
            // Adding 0x80 to DisplayLevel leaves the level in bits 0-3 only while DisplayLevel
            // stays 0 to 15, which is also the range the Level property reads back.
            if( p is Monster )            
                level = (byte)( p.DisplayLevel + 0x80 );            
            else            
                level = 0;
            // A HumanPlayer never gets bit 6 here, even when it has attacks.
            if( p.Attacks.Count > 0 && !( p is HumanPlayer ) )
                level |= 0x40;
            // Division binds tighter than the shift, so this is (size / 128) << 4; e.g. 384 gives
            // 3 << 4 = 0x30. Sizes that are not multiples of 128 round down, and the size must
            // stay below 512 for the result to fit bits 4-5.
            level |= (byte)( p.GetIconSize() / 128 << 4 );            
        }

        /// <summary>
        /// Compares all seven fields; the strings compare by value with ==, and i must not be null.
        /// </summary>
        public bool IsEqual( RemotePlayerInfo i )
        {
            return i.id == id &&
                i.x == x &&
                i.y == y &&
                i.icon == icon &&
                i.mask == mask &&
                i.mask_color == mask_color &&
                i.level == level;
        }

        /// <summary>
        /// Layout is a 4-byte id, two 2-byte coordinates, two length-prefixed strings, the 4-byte
        /// packed colour and the 1-byte level, in the order ReadFrom reads them.
        /// </summary>
        public void WriteTo( BinaryWriter w )
        {
            w.Write( id );
            w.Write( x );
            w.Write( y );
            w.Write( icon );
            w.Write( mask );
            w.Write( mask_color.PackedValue );
            w.Write( level );
        }

        public void ReadFrom( BinaryReader r )
        {
            id = r.ReadUInt32();
            x = r.ReadInt16();
            y = r.ReadInt16();
            icon = r.ReadString();
            mask = r.ReadString();
            // mask_color is a field, not a property, so setting PackedValue here changes the
            // stored struct in place.
            mask_color.PackedValue = r.ReadUInt32();
            level = r.ReadByte();            
        }
    };

    // remote message info

    public class RemoteMessage
    {
        public string msg;
        public int button_count;
        public bool big;

        /// <summary>
        /// Holds only a message text, a button count and a flag named big; this constructor leaves
        /// them null, 0 and false, and nothing in this class serializes them.
        /// </summary>
        public RemoteMessage()
        {            
        }
    }


    // fast path info

    public class RemoteFastPath
    {
        /// <summary>
        /// Holds a double start time, an id and a MapPath reference; the empty constructor leaves
        /// path null, so code that uses it must set path first.
        /// </summary>
        public double start_time;
        public UInt32 id;
        public MapPath path;

        public RemoteFastPath()
        {
        }        
    }

    // target tile info

    public class RemoteTargetTile
    {
        /// <summary>
        /// Serializes to six bytes: x, y, cursor and path_len as single bytes, then path_offset as
        /// a 2-byte little-endian UInt16; the types limit x, y and path_len to 0-255 and
        /// path_offset to 0-65535.
        /// </summary>
        public byte x;
        public byte y;
        /// <summary>
        /// Packs a cursor index into bits 0-3 and a hidden flag into bit 7, e.g. 0x83 decodes to
        /// Cursor 3 and IsHidden true; no property here reads bits 4-6.
        /// </summary>
        public byte cursor;
        public byte path_len;
        public UInt16 path_offset;

        public byte Cursor { get { return (byte)( cursor & 0x0f ); } }
        public bool IsHidden { get { return ( cursor & 0x80 ) != 0; } } 

        /// <summary>
        /// Field order here must match ReadFrom exactly, since both sides rely on position alone.
        /// </summary>
        public void WriteTo( BinaryWriter w )
        {
            w.Write( x );
            w.Write( y );
            w.Write( cursor );
            w.Write( path_len );
            w.Write( path_offset );
        }

        public void ReadFrom( BinaryReader r )
        {
            x = r.ReadByte();
            y = r.ReadByte();
            cursor = r.ReadByte();
            path_len = r.ReadByte();
            path_offset = r.ReadUInt16();
        }
    }


    // encounter player info

    class RemoteShowPlayerInfo
    {
        /// <summary>
        /// This class has no access modifier, so it is internal to the assembly. Its quest and
        /// player arrays are allocated with four slots each, and QCount and PCount are separate
        /// counters; no code in this class fills, compares or serializes it.
        /// </summary>
        public double ShowTime;
        public byte Tab;
        public string[] QDest = new string[4];
        public byte[] QLevel = new byte[4];
        public byte QSel;
        public byte QCount;
        public Int16 [] QTurns = new Int16[4];
        public string QDesc;
        public int PCount;
        public string [] PIcon = new string[4];
        public string [] PMask = new string[4];
        public Color [] PColor = new Color[4];
        public string [] PName = new string[4];
        public int [] PWealth = new int[4];
        public byte [] PArtefactMask = new byte[4];
        public string Goal;        
    }

    // player info in port

    public class RemotePlayerInPort
    {
        /// <summary>
        /// The constructor never sets StartTime, and it takes no part in WriteTo, ReadFrom or
        /// IsEqual.
        /// </summary>
        public double StartTime;
        /// <summary>
        /// Tab picks which section below has meaning: 0 for trade, 1 for upgrade and 2 for quests,
        /// as the switch cases mark them. Fields of the other sections keep their defaults, and
        /// they are neither sent nor compared.
        /// </summary>
        public byte Tab;
        public bool IsArtefact;
        public bool IsQuest;
                    
        // trade                
        public byte TRow;
        /// <summary>
        /// The trade arrays have one slot per MatchGood value below MatchGood.Count; for tab 0,
        /// every slot is always filled, written, read and compared.
        /// </summary>
        public byte[] TPaidPrice = new byte[(int)MatchGood.Count];
        public byte[] TBuy = new byte[(int)MatchGood.Count];
        public byte[] TState = new byte[(int)MatchGood.Count];
        public bool[] TCanBuy = new bool[(int)MatchGood.Count];

        // upgrade
        public byte UIndex;
        /// <summary>
        /// Every int in the upgrade section takes four bytes on the wire, even UCargo and USpeed,
        /// which the constructor first narrows to byte.
        /// </summary>
        public int UMoney;
        public int UAttackPrice;
        public byte UAttackLevel;        
        public int UCargoPrice;
        public int UCargo;
        public int USpeedPrice;
        public int USpeed;
        public int UArtefactPrice;
        public int UArtefactInPort;
        public string UAttack;
        
        // quests                
        public byte QIndex;
        public byte QCount;
        /// <summary>
        /// The quest arrays have three slots, and QCount says how many are valid; only the first
        /// QCount entries are written, read and compared.
        /// </summary>
        public bool[] QAccepted = new bool[3];
        public string[] QDest = new string[3];
        public byte[] QLevel = new byte[3];
        public sbyte[] QTurnsLeft = new sbyte[3];
        public string QDesc;

        public RemotePlayerInPort()
        {
        }

        /// <summary>
        /// Needs human_player.CurrentPort to be set. It fills the three header fields and then only
        /// the section chosen by the player's current tab.
        /// </summary>
        public RemotePlayerInPort( HumanPlayer human_player )
        {
            Port p = human_player.CurrentPort;

            // general
                
            Tab = (byte)human_player.PortMenuTab;
            // Any ArtefactInPort of 0 or more counts as an artefact present, and a negative value
            // as none.
            IsArtefact = p.ArtefactInPort >= 0;
            IsQuest = p.Quests.Count > 0;
                      
            switch( Tab )
            {
                // trade

                case 0:
                    // PortTradeMenu must have at least MatchGood.Count rows, because each row is
                    // read by its index.
                    TRow = (byte)human_player.PortMenuRow;

                    for( int i = 0; i < (int)MatchGood.Count; i++ )
                    {
                        PortTradeMenuRow tr = human_player.PortTradeMenu[i];
                        TPaidPrice[i] = (byte)tr.paid_price;
                        TBuy[i] = (byte)tr.buy;
                        TState[i] = (byte)tr.state;
                        TCanBuy[i] = tr.can_buy;
                    }
                    break;

                // upgrade

                case 1:
                    UIndex = (byte)human_player.UpgradeMenuIndex;
                    UMoney = human_player.Money;
                    // GetAttackByType must return an Attack for the port's upgrade type, because
                    // its level is read on the next lines without a null check.
                    Attack upg_attack = human_player.GetAttackByType( p.UpgradeAttack );
                    // The attack price is looked up with the port's attack type value, while the
                    // literal selectors 3, 4 and 5 feed the cargo, speed and artefact price fields
                    // as paired here.
                    UAttackPrice = human_player.UpgradePrice( (byte)p.UpgradeAttack );
                    UAttackLevel = (byte)upg_attack.level;
                    UAttack = Attack.GetInternalName( p.UpgradeAttack );
                    UCargoPrice = human_player.UpgradePrice( 3 );
                    // The value is narrowed to byte and then widened back to int, so only 0-255
                    // survives even though four bytes are sent.
                    UCargo = (byte)human_player.Cargo;
                    USpeedPrice = human_player.UpgradePrice( 4 );
                    USpeed = (byte)human_player.Speed;
                    UArtefactPrice = human_player.UpgradePrice( 5 );
                    UArtefactInPort = p.ArtefactInPort;
                    break;

                // quests

                case 2:
                    QIndex = (byte)human_player.QuestMenuIndex;
                    QCount = (byte)p.Quests.Count;
                    // The quest arrays have three slots, so this loop needs the port to list at
                    // most three quests.
                    for( int i = 0; i < p.Quests.Count; i++ )
                    {
                        Quest q = human_player.CurrentPort.Quests[i];
                        // A quest counts as accepted when any entry in q.Accepted has this
                        // player's Id; counting the matches and testing > 0 gives the same answer
                        // as Any.
                        QAccepted[i] = q.Accepted.Count( pq => pq.PlayerId == human_player.Id ) > 0;
                        QDest[i] = q.GetDestination();
                        QLevel[i] = (byte)q.Level;                        
                        // Turns left is the expiry turn minus the current turn, e.g. 12 - 9 = 3.
                        // It is stored as an sbyte, so it holds -128 to 127, and an expiry turn
                        // already passed gives a negative value.
                        QTurnsLeft[i] = (sbyte)( q.ExpireTurn - human_player.match.Turn );
                    }
                    // Starting from "" keeps QDesc non-null for WriteTo; only an index inside 0 to
                    // Count - 1 replaces it with a description.
                    QDesc = "";
                    int sel = human_player.QuestMenuIndex;
                    if( sel >= 0 && sel < p.Quests.Count )
                    {
                        Quest q = p.Quests[sel];
                        // Appends the reward in brackets, e.g. a reward of 150 gives the
                        // description followed by " ($150)".
                        QDesc = q.GetDescription() + " ($" + q.ComputeQuestReward() + ")";
                    }
                    break;
            }
        }

        /// <summary>
        /// Reads the 3-byte header and then only the section named by Tab; for any other Tab value,
        /// nothing more is read. For tab 2, a QCount above three from the stream cannot fit the
        /// three-slot arrays.
        /// </summary>
        public void ReadFrom( BinaryReader r )
        {
            Tab = r.ReadByte();
            IsArtefact = r.ReadBoolean();
            IsQuest = r.ReadBoolean();

            switch( Tab )
            {
                // trade

                case 0:
                    TRow = r.ReadByte();
                    for( int i = 0; i < (int)MatchGood.Count; i++ )
                    {
                        TPaidPrice[i] = r.ReadByte();
                        TBuy[i] = r.ReadByte();
                        TState[i] = r.ReadByte();
                        TCanBuy[i] = r.ReadBoolean();
                    }
                    break;

                // upgrade

                case 1:
                    UIndex = r.ReadByte();
                    UMoney = r.ReadInt32();
                    UAttackPrice = r.ReadInt32();                    
                    UAttackLevel = r.ReadByte();
                    UAttack = r.ReadString();
                    UCargoPrice = r.ReadInt32();
                    UCargo = r.ReadInt32();
                    USpeedPrice = r.ReadInt32();
                    USpeed = r.ReadInt32();
                    UArtefactPrice = r.ReadInt32();
                    UArtefactInPort = r.ReadInt32();
                    break;

                // quests

                case 2:
                    QIndex = r.ReadByte();
                    QCount = r.ReadByte();
                    // i and QCount are both bytes, so the loop ends after at most 255 steps and
                    // reads QCount entries in WriteTo's order.
                    for( byte i = 0; i < QCount; i++ )
                    {
                        QAccepted[i] = r.ReadBoolean();
                        QDest[i] = r.ReadString();
                        QLevel[i] = r.ReadByte();
                        QTurnsLeft[i] = r.ReadSByte();
                    }                    
                    QDesc = r.ReadString();
                    break;
            }
        }

        /// <summary>
        /// The header (a byte and two one-byte booleans) is always written, then the tab's section.
        /// Trade adds 1 + 4 bytes per good, e.g. 13 bytes with three goods, and upgrade adds 34
        /// bytes plus the length-prefixed UAttack string.
        /// </summary>
        public void WriteTo( BinaryWriter w )
        {
            w.Write( Tab );
            w.Write( IsArtefact );
            w.Write( IsQuest );

            switch( Tab )
            {
                // trade

                case 0:
                    w.Write( TRow );
                    for( int i = 0; i < (int)MatchGood.Count; i++ )
                    {
                        w.Write( TPaidPrice[i] );
                        w.Write( TBuy[i] );
                        w.Write( TState[i] );
                        w.Write( TCanBuy[i] );
                    }
                    break;

                // upgrade

                case 1:
                    w.Write( UIndex );
                    w.Write( UMoney );
                    w.Write( UAttackPrice );
                    w.Write( UAttackLevel );
                    // UAttack must be non-null here, or BinaryWriter.Write(string) rejects it.
                    w.Write( UAttack );
                    w.Write( UCargoPrice );
                    w.Write( UCargo );
                    w.Write( USpeedPrice );
                    w.Write( USpeed );
                    w.Write( UArtefactPrice );
                    w.Write( UArtefactInPort );
                    break;

                // quests

                case 2:
                    w.Write( QIndex );
                    w.Write( QCount );
                    for( byte i = 0; i < QCount; i++ )
                    {
                        w.Write( QAccepted[i] );
                        w.Write( QDest[i] );
                        w.Write( QLevel[i] );
                        w.Write( QTurnsLeft[i] );
                    }
                    // QDesc is set to at least "" by the constructor, which keeps this write valid
                    // when no quest is selected.
                    w.Write( QDesc );
                    break;
            }
        }

        /// <summary>
        /// Compares the header first, and once Tab matches it compares only that tab's section. The
        /// upgrade checks are split into groups only for readability and behave as a single OR of
        /// all differences.
        /// </summary>
        public bool IsEqual( RemotePlayerInPort p )
        {
            // general

            if( Tab != p.Tab ||
                IsArtefact != p.IsArtefact ||
                IsQuest != p.IsQuest )
            {
                return false;
            }

            switch( Tab )
            {
                // trade

                case 0:
                    if( this.TRow != p.TRow )
                        return false;
                    for( int i = 0; i < (int)MatchGood.Count; i++ )
                    {
                        if( TPaidPrice[i] != p.TPaidPrice[i] ||
                            TBuy[i] != p.TBuy[i] ||
                            TState[i] != p.TState[i] ||
                            TCanBuy[i] != p.TCanBuy[i] )
                        {
                            return false;
                        }
                    }
                    break;

                // upgrade

                case 1:
                    if( this.UIndex != p.UIndex ||
                        this.UMoney != p.UMoney ||
                        this.UAttackPrice != p.UAttackPrice ||
                        this.UAttackLevel != p.UAttackLevel )
                    {
                        return false;
                    }

                    if( this.UAttack != p.UAttack ||
                        this.UCargoPrice != p.UCargoPrice ||
                        this.UCargo != p.UCargo )
                    {
                        return false;
                    }

                    if( this.USpeedPrice != p.USpeedPrice ||
                        this.USpeed != p.USpeed ||
                        this.UArtefactPrice != p.UArtefactPrice ||
                        this.UArtefactInPort != p.UArtefactInPort )
                    {
                        return false;
                    }
                    break;

                // quests

                case 2:
                    if( QIndex != p.QIndex ||
                        QCount != p.QCount )
                    {
                        return false;
                    }
                    // Only the first QCount slots are compared, so stale values left in unused
                    // slots never make two snapshots differ.
                    for( byte i = 0; i < QCount; i++ )
                    {
                        if( QAccepted[i] != p.QAccepted[i] ||
                            QDest[i] != p.QDest[i] ||
                            QLevel[i] != p.QLevel[i] ||
                            QTurnsLeft[i] != p.QTurnsLeft[i] )
                        {
                            return false;
                        }
                    }
                    if( QDesc != p.QDesc )
                    {
                        return false;
                    }
                    break;
            }

            return true;
        }
    };

    // player info in fight

    public class RemotePlayerInFight
    {
        /// <summary>
        /// Holds a Combat.State value as a byte. WriteTo, ReadFrom and IsEqual choose their layout
        /// from it: FightFinished, PlayerInput, or any of Fight, FightAnimation and WaitAfterFight.
        /// Any other state carries only the header and the fighter info.
        /// </summary>
        public byte CombatState;
        /// <summary>
        /// StartTime is not set by the constructor and is not written, read or compared.
        /// </summary>
        public double StartTime;

        // state changed

        public bool AttacksChosen;
        /// <summary>
        /// AttacksChosen and StateChanged are written and read right after CombatState, but IsEqual
        /// ignores them; the constructor sets both to false.
        /// </summary>
        public bool StateChanged;

        // Fight finished

        public string FFWinnerIcon;        
        public bool FFWinnerIsHuman;
        public bool FFLooserIsHuman;
        public string FFWinnerName;
        public Int32 FFWinnerReward;
        public string FFLooserMsg;

        // List of attacks
                
        public byte PIAttackerAttackCount;        
        /// <summary>
        /// The PI fields describe the PlayerInput layout and the F fields the fight layout; each
        /// list holds up to three entries, and its count says how many are valid.
        /// </summary>
        public byte PIVictimAttackCount;
        public bool PIAttackerActive;
        public bool PIVictimActive;       

        public bool BothAttacksChosen
        {
            get
            {
                // 255 marks a side with no chosen attack index, so this is true only when both
                // indices differ from 255.
                return FAttackerChosenAttackIndex != 255 && FVictimChosenAttackIndex != 255;
            }
        }

        // Fight

        public bool FAttackerWon;
        public byte FAttackerAttackCount;        
        public byte FVictimAttackCount;        
        /// <summary>
        /// The chosen indices are narrowed from the combat's values; if an index were -1, an
        /// unchecked cast would give 255, which BothAttacksChosen reads as not chosen.
        /// </summary>
        public byte FAttackerChosenAttackIndex;        
        public byte FVictimChosenAttackIndex;        
        /// <summary>
        /// A level of 255 marks that the side has no moving card, and the matching icon then stays
        /// "".
        /// </summary>
        public byte FAttackerMovingCardLevel;
        public byte FVictimMovingCardLevel;

        // Info about fighters

        public UInt32 AttackerId;
        public UInt32 VictimId;
        public string AttackerIcon;
        public string AttackerBigIcon;
        public string AttackerName;
        public string VictimIcon;
        public string VictimBigIcon;
        public string VictimName;

        // attacks        

        public byte[] PIAttackerAttackLevel = new byte[3];        
        public string[] PIAttackerAttackButton = new string[3];        
        public string[] PIAttackerAttackIcon = new string[3];

        public byte[] PIVictimAttackLevel = new byte[3];      
        public string[] PIVictimAttackButton = new string[3];        
        public string[] PIVictimAttackIcon = new string[3];

        public byte[] FAttackerAttackLevel = new byte[3];        
        public string[] FAttackerAttackButton = new string[3];        
        public string[] FAttackerAttackIcon = new string[3];

        public byte[] FVictimAttackLevel = new byte[3];
        public string[] FVictimAttackButton = new string[3];
        public string[] FVictimAttackIcon = new string[3];

        /// <summary>
        /// These start as "" so that WriteTo can write them even when the constructor finds no
        /// chosen attack and leaves them unset.
        /// </summary>
        public string FAttackerMovingCardIcon = "";
        public string FVictimMovingCardIcon = "";

        public RemotePlayerInFight()
        {
        }

        /// <summary>
        /// Reads everything from human_player.match.combat, which must be set; the PlayerInput
        /// branch also needs attacker_attacks_left and victim_attacks_left to be non-null.
        /// </summary>
        public RemotePlayerInFight( HumanPlayer human_player )
        {
            AttacksChosen = false;
            StateChanged = false;
            CombatState = (byte)human_player.match.combat.state;

            // first choose state

            if( human_player.match.combat.state == Combat.State.FightFinished )
            {
                // Any result other than AttackerWon makes the victim the winner and the attacker
                // the loser.
                Player winner = human_player.match.combat.last_fight_result == Combat.FightResult.AttackerWon ? human_player.match.combat.attacker : human_player.match.combat.victim;
                Player looser = human_player.match.combat.last_fight_result == Combat.FightResult.AttackerWon ? human_player.match.combat.victim : human_player.match.combat.attacker;
                FFWinnerIcon = winner.Icon;                
                // A side counts as human only if it is a human player and is also the match's
                // single_human_player.
                FFWinnerIsHuman = Match.IsHumanPlayer( winner ) && winner == human_player.match.single_human_player;
                FFLooserIsHuman = Match.IsHumanPlayer( looser ) && looser == human_player.match.single_human_player;
                FFWinnerName = winner.Name;
                FFWinnerReward = winner.WinReward;
                FFLooserMsg = looser.LooserMsg;
                // Returning here leaves the fighter info and all lists at their defaults, which
                // matches WriteTo and ReadFrom stopping after the FightFinished block.
                return;
            }

            // player input

            string[] attackButtons = new string[] {
                "\uF000",
                "\uF001",
                "\uF002"
            };
                  
            Combat c = human_player.match.combat;
            AttackerId = c.attacker.Id;
            VictimId = c.victim.Id;

            // When the combat is past PlayerInput but either draw list is still null, the
            // PlayerInput fields are filled instead, with neither side active. Only the local
            // state changes: CombatState keeps the combat's real state, and serialization and
            // comparison still follow CombatState.
            bool fake_fight = false;
            Combat.State state = c.state;
            if( state != Combat.State.PlayerInput )
            {
                if( c.draw_attacker_attacks_left == null || c.draw_victim_attacks_left == null )
                {
                    state = Combat.State.PlayerInput;
                    fake_fight = true;
                }
            }

            AttackerIcon = c.attacker.Icon;
            AttackerBigIcon = c.attacker.BigIcon;
            AttackerName = c.attacker.Name;
            VictimIcon = c.victim.Icon;
            VictimBigIcon = c.victim.BigIcon;
            VictimName = c.victim.Name;

            switch( state )
            {
                case Combat.State.PlayerInput:

                    // The counts come from the lists of attacks left, and the loops below index
                    // the three-slot arrays with them.
                    PIAttackerAttackCount = (byte)c.attacker_attacks_left.Count;
                    PIVictimAttackCount = (byte)c.victim_attacks_left.Count;

                    // A side is active only when the fight is not a fake one and that side is this
                    // human player.
                    PIAttackerActive = !fake_fight && c.attacker == human_player;
                    PIVictimActive = !fake_fight && c.victim == human_player;

                    for( int i = 0; i < c.attacker_attacks_left.Count; i++ )
                    {
                        Attack a = c.attacker_attacks_left[i];
                        // Only the active side gets a button string, taken from attackButtons by
                        // the attack type, so the type must be 0 to 2. The inactive side gets "",
                        // which keeps the later write non-null.
                        PIAttackerAttackButton[i] = PIAttackerActive ? attackButtons[(byte)a.type] : "";
                        PIAttackerAttackIcon[i] = a.card.Icon;
                        PIAttackerAttackLevel[i] = (byte)a.level;
                    }

                    for( int i = 0; i < c.victim_attacks_left.Count; i++ )
                    {
                        Attack a = c.victim_attacks_left[i];
                        PIVictimAttackButton[i] = PIVictimActive ? attackButtons[(byte)a.type] : "";
                        PIVictimAttackIcon[i] = a.card.Icon;
                        PIVictimAttackLevel[i] = (byte)a.level;
                    }
                    break;

                    // fight

                case Combat.State.Fight:                   
                case Combat.State.FightAnimation:
                case Combat.State.WaitAfterFight:                              

                    // With no chosen attack, the level becomes 255 and the icon keeps its ""
                    // initializer.
                    if( c.draw_attacker_chosen_attack != null )
                    {
                        FAttackerMovingCardLevel = (byte)c.draw_attacker_chosen_attack.level;
                        FAttackerMovingCardIcon = c.draw_attacker_chosen_attack.card.Icon;
                    }
                    else
                    {
                        FAttackerMovingCardLevel = 255;
                    }
                    if( c.draw_victim_chosen_attack != null )
                    {
                        FVictimMovingCardLevel = (byte)c.draw_victim_chosen_attack.level;
                        FVictimMovingCardIcon = c.draw_victim_chosen_attack.card.Icon;
                    }
                    else
                    {
                        FVictimMovingCardLevel = 255;
                    }
                    // Any result other than AttackerWon leaves FAttackerWon false.
                    FAttackerWon = c.last_fight_result == Combat.FightResult.AttackerWon;
                        
                    FAttackerChosenAttackIndex = (byte)c.draw_attacker_chosen_attack_index;
                    FVictimChosenAttackIndex = (byte)c.draw_victim_chosen_attack_index;

                    // A null draw list gives a count of 0, so no entries are written or compared
                    // for that side.
                    if( c.draw_attacker_attacks_left == null )
                    {
                        FAttackerAttackCount = 0;
                    }
                    else
                    {                            
                        FAttackerAttackCount = (byte)c.draw_attacker_attacks_left.Count;
                        for( int i = 0; i < c.draw_attacker_attacks_left.Count; i++ )
                        {
                            Attack a = c.draw_attacker_attacks_left[i];
                            FAttackerAttackLevel[i] = (byte)a.level;
                            // Fight-phase entries never carry a button, so the button field here
                            // is always "".
                            FAttackerAttackButton[i] = "";
                            FAttackerAttackIcon[i] = a.card.Icon;
                        }
                    }

                    if( c.draw_victim_attacks_left == null )
                    {
                            FVictimAttackCount = 0;
                    }
                    else
                    {                            
                        FVictimAttackCount = (byte)c.draw_victim_attacks_left.Count;
                        for( int i = 0; i < c.draw_victim_attacks_left.Count; i++ )
                        {
                            Attack a = c.draw_victim_attacks_left[i];
                            FVictimAttackLevel[i] = (byte)a.level;
                            FVictimAttackButton[i] = "";
                            FVictimAttackIcon[i] = a.card.Icon;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Mirrors WriteTo: it reads three header values, then the FightFinished block and a
        /// return, or the fighter info followed by the section chosen by CombatState. A count above
        /// three from the stream cannot fit the three-slot arrays.
        /// </summary>
        public void ReadFrom( BinaryReader r )
        {
            CombatState = r.ReadByte();
            AttacksChosen = r.ReadBoolean();
            StateChanged = r.ReadBoolean();

            if( CombatState == (byte)Combat.State.FightFinished )
            {
                FFWinnerIcon = r.ReadString();                
                FFWinnerIsHuman = r.ReadBoolean();
                FFLooserIsHuman = r.ReadBoolean();
                FFWinnerName = r.ReadString();
                FFWinnerReward = r.ReadInt32();
                FFLooserMsg = r.ReadString();
                return;
            }

            AttackerId = r.ReadUInt32();
            VictimId = r.ReadUInt32();
            AttackerIcon = r.ReadString();
            AttackerBigIcon = r.ReadString();
            AttackerName = r.ReadString();
            VictimIcon = r.ReadString();
            VictimBigIcon = r.ReadString();
            VictimName = r.ReadString();

            // The switch runs on the raw byte, so the cases must cast the same Combat.State values
            // that the constructor stored.
            switch( CombatState )
            {
                case (byte)Combat.State.PlayerInput:

                PIAttackerAttackCount = r.ReadByte();
                PIVictimAttackCount = r.ReadByte();
                PIAttackerActive = r.ReadBoolean();
                PIVictimActive = r.ReadBoolean();
                for( byte i = 0; i < PIAttackerAttackCount; i++ )
                {
                    PIAttackerAttackLevel[i] = r.ReadByte();
                    PIAttackerAttackButton[i] = r.ReadString();
                    PIAttackerAttackIcon[i] = r.ReadString();
                }
                for( byte i = 0; i < PIVictimAttackCount; i++ )
                {
                    PIVictimAttackLevel[i] = r.ReadByte();
                    PIVictimAttackButton[i] = r.ReadString();
                    PIVictimAttackIcon[i] = r.ReadString();
                }
                break;

                case (byte)Combat.State.Fight:
                case (byte)Combat.State.FightAnimation:
                case (byte)Combat.State.WaitAfterFight:

                // The order within this block is the win flag, the two counts, the attacker
                // entries, the victim entries, then the chosen indices and the moving cards;
                // WriteTo must keep the same order.
                FAttackerWon = r.ReadBoolean();
                FAttackerAttackCount = r.ReadByte();                
                FVictimAttackCount = r.ReadByte();
                for( byte i = 0; i < FAttackerAttackCount; i++ )
                {
                    FAttackerAttackLevel[i] = r.ReadByte();
                    FAttackerAttackButton[i] = r.ReadString();
                    FAttackerAttackIcon[i] = r.ReadString();
                }
                for( byte i = 0; i < FVictimAttackCount; i++ )
                {
                    FVictimAttackLevel[i] = r.ReadByte();
                    FVictimAttackButton[i] = r.ReadString();
                    FVictimAttackIcon[i] = r.ReadString();
                }
                FAttackerChosenAttackIndex = r.ReadByte();
                FVictimChosenAttackIndex = r.ReadByte();
                FAttackerMovingCardLevel = r.ReadByte();
                FAttackerMovingCardIcon = r.ReadString();
                FVictimMovingCardLevel = r.ReadByte();
                FVictimMovingCardIcon = r.ReadString();
                break;
            }
        }

        /// <summary>
        /// The FightFinished block writes FFWinnerIcon, FFWinnerName and FFLooserMsg as strings, so
        /// each must be non-null, and they come straight from the players.
        /// </summary>
        public void WriteTo( BinaryWriter w )
        {
            w.Write( CombatState );
            w.Write( AttacksChosen );
            w.Write( StateChanged );

            if( CombatState == (byte)Combat.State.FightFinished )
            {
                w.Write( FFWinnerIcon );
                w.Write( FFWinnerIsHuman ); 
                w.Write( FFLooserIsHuman );
                w.Write( FFWinnerName );
                w.Write( FFWinnerReward );
                w.Write( FFLooserMsg );
                return;
            }

            // The fighter info is two 4-byte ids and six length-prefixed strings; any state other
            // than FightFinished writes it.
            w.Write( AttackerId );
            w.Write( VictimId );
            w.Write( AttackerIcon );
            w.Write( AttackerBigIcon );
            w.Write( AttackerName );
            w.Write( VictimIcon );
            w.Write( VictimBigIcon );
            w.Write( VictimName );

            switch( CombatState )
            {
                case (byte)Combat.State.PlayerInput:

                w.Write( PIAttackerAttackCount );
                w.Write( PIVictimAttackCount );
                w.Write( PIAttackerActive );
                w.Write( PIVictimActive );
                for( byte i = 0; i < PIAttackerAttackCount; i++ )
                {
                    w.Write( PIAttackerAttackLevel[i] );
                    w.Write( PIAttackerAttackButton[i] );
                    w.Write( PIAttackerAttackIcon[i] );
                }
                for( byte i = 0; i < PIVictimAttackCount; i++ )
                {
                    w.Write( PIVictimAttackLevel[i] );
                    w.Write( PIVictimAttackButton[i] );
                    w.Write( PIVictimAttackIcon[i] );
                }
                break;

                case (byte)Combat.State.Fight:
                case (byte)Combat.State.FightAnimation:
                case (byte)Combat.State.WaitAfterFight:

                w.Write( FAttackerWon );
                w.Write( FAttackerAttackCount );                
                w.Write( FVictimAttackCount );
                for( byte i = 0; i < FAttackerAttackCount; i++ )
                {
                    w.Write( FAttackerAttackLevel[i] );
                    w.Write( FAttackerAttackButton[i] );
                    w.Write( FAttackerAttackIcon[i] );
                }
                for( byte i = 0; i < FVictimAttackCount; i++ )
                {
                    w.Write( FVictimAttackLevel[i] );
                    w.Write( FVictimAttackButton[i] );
                    w.Write( FVictimAttackIcon[i] );
                }
                w.Write( FAttackerChosenAttackIndex );
                w.Write( FVictimChosenAttackIndex );
                w.Write( FAttackerMovingCardLevel );
                w.Write( FAttackerMovingCardIcon );
                w.Write( FVictimMovingCardLevel );
                w.Write( FVictimMovingCardIcon );
                break;
            }
        }
        
        /// <summary>
        /// Checks the state first, then either the FightFinished fields or the fighter info plus
        /// the state's section. AttacksChosen and StateChanged are never compared, and list slots
        /// beyond each count are ignored.
        /// </summary>
        public bool IsEqual( RemotePlayerInFight p )
        {
            // check state

            if( CombatState != p.CombatState )
            {
                return false;
            }

            // FightFinished

            if( CombatState == (byte)Combat.State.FightFinished )
            {
                if( FFWinnerIcon != p.FFWinnerIcon ||                    
                    FFWinnerIsHuman != p.FFWinnerIsHuman ||
                    FFLooserIsHuman != p.FFLooserIsHuman ||
                    FFWinnerName != p.FFWinnerName ||
                    FFWinnerReward != p.FFWinnerReward ||
                    FFLooserMsg != p.FFLooserMsg )
                {
                    return false;
                }
            }
            else
            {
                // check id's

                if( AttackerId != p.AttackerId ||
                    VictimId != p.VictimId ||
                    AttackerIcon != p.AttackerIcon ||
                    AttackerBigIcon != p.AttackerBigIcon ||
                    AttackerName != p.AttackerName ||
                    VictimIcon != p.VictimIcon ||
                    VictimBigIcon != p.VictimBigIcon ||
                    VictimName != p.VictimName)
                {
                    return false;
                }

                switch( CombatState )
                {
                    // player input

                    case (byte)Combat.State.PlayerInput:
                        if( PIAttackerAttackCount != p.PIAttackerAttackCount ||
                            PIVictimAttackCount != p.PIVictimAttackCount )
                        {
                            return false;
                        }
                        if( PIAttackerActive != p.PIAttackerActive ||
                            PIVictimActive != p.PIVictimActive )
                        {
                            return false;
                        }
                        // Only the first PIAttackerAttackCount slots are compared, so leftovers in
                        // higher slots do not matter.
                        for( byte i = 0; i < PIAttackerAttackCount; i++)
                        {
                            if( PIAttackerAttackLevel[i] != p.PIAttackerAttackLevel[i] ||
                                PIAttackerAttackIcon[i] != p.PIAttackerAttackIcon[i] ||
                                PIAttackerAttackButton[i] != p.PIAttackerAttackButton[i] )
                            {
                                return false;
                            }
                        }
                        for( byte i = 0; i < PIVictimAttackCount; i++ )
                        {
                            if( PIVictimAttackLevel[i] != p.PIVictimAttackLevel[i] ||
                                PIVictimAttackIcon[i] != p.PIVictimAttackIcon[i] ||
                                PIVictimAttackButton[i] != p.PIVictimAttackButton[i] )
                            {
                                return false;
                            }
                        }
                        break;
                        
                    // fight                      

                    case (byte)Combat.State.Fight:
                    case (byte)Combat.State.FightAnimation:
                    case (byte)Combat.State.WaitAfterFight:
                        if( FAttackerWon != p.FAttackerWon ||
                            FAttackerAttackCount != p.FAttackerAttackCount ||
                            FVictimAttackCount != p.FVictimAttackCount )
                        {
                            return false;
                        }
                        for( byte i = 0; i < FAttackerAttackCount; i++ )
                        {
                            if( FAttackerAttackLevel[i] != p.FAttackerAttackLevel[i] ||
                                FAttackerAttackButton[i] != p.FAttackerAttackButton[i] ||
                                FAttackerAttackIcon[i] != p.FAttackerAttackIcon[i] )
                            {
                                return false;
                            }
                        }
                        for( byte i = 0; i < FVictimAttackCount; i++ )
                        {
                            if( FVictimAttackLevel[i] != p.FVictimAttackLevel[i] ||
                                FVictimAttackButton[i] != p.FVictimAttackButton[i] ||
                                FVictimAttackIcon[i] != p.FVictimAttackIcon[i] )
                            {
                                return false;
                            }
                        }
                        // These are compared after the lists, so a change in the chosen index
                        // alone still counts as a difference.
                        if( FAttackerChosenAttackIndex != p.FAttackerChosenAttackIndex ||
                            FVictimChosenAttackIndex != p.FVictimChosenAttackIndex )
                        {
                            return false;
                        }
                        if( FAttackerMovingCardLevel != p.FAttackerMovingCardLevel )
                        {
                            return false;
                        }
                        if( FAttackerMovingCardIcon != p.FAttackerMovingCardIcon )
                        {
                            return false;
                        }                    
                        if( FVictimMovingCardLevel != p.FVictimMovingCardLevel )
                        {
                            return false;
                        }
                        if( FVictimMovingCardIcon != p.FVictimMovingCardIcon )
                        {
                            return false;
                        }
                        break;
                }
            }

            return true;
        }
    };
}
