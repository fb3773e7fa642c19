/*
 * Gives hosted script a console-shaped surface with stable answers. Reading a color, size, cursor
 * or title returns the default below or the last value set, so script that saves and restores
 * console state round-trips. Anything that would need a real screen buffer or keyboard comes back
 * empty or at its default, and returns without waiting. The maximum window sizes follow the buffer
 * size instead of any display.
 */
using System;
using System.Management.Automation.Host;

namespace ImportModule
{
    /// <summary>
    /// The raw user interface the host UI hands out. There is no console behind it: properties
    /// keep what is set on them, and the methods do nothing.
    /// </summary>
    class PWSHRawUserInterface : PSHostRawUserInterface
    {
        private ConsoleColor _BackgroundColor = ConsoleColor.Black;
        private ConsoleColor _ForegroundColor = ConsoleColor.White;
        /// <summary>
        /// Size takes width then height, so the buffer is 120 columns by 3000 rows. Its width
        /// matches the window width, so text wrapped at BufferSize.Width fits the window.
        /// </summary>
        private Size _BufferSize = new Size(120, 3000);
        private Size _WindowSize = new Size(120, 50);
        private Coordinates _CursorPosition = new Coordinates(0, 0);
        private Coordinates _WindowPosition = new Coordinates(0, 0);
        /// <summary>
        /// Cursor size is a percentage of a character cell, so 25 is a quarter-height cursor.
        /// </summary>
        private int _CursorSize = 25;
        private string _WindowTitle = "";

        public override ConsoleColor BackgroundColor
        {
            get
            {
                return _BackgroundColor;
            }
            set
            {
                _BackgroundColor = value;
            }
        }

        public override ConsoleColor ForegroundColor
        {
            get
            {
                return _ForegroundColor;
            }
            set
            {
                _ForegroundColor = value;
            }
        }

        public override Size BufferSize
        {
            get
            {
                return _BufferSize;
            }
            // Any size is stored without checks. Nothing keeps WindowSize within BufferSize, and
            // no other field is changed.
            set
            {
                _BufferSize = value;
            }
        }

        public override Size WindowSize
        {
            get
            {
                return _WindowSize;
            }
            set
            {
                _WindowSize = value;
            }
        }

        /// <summary>
        /// Follows the current buffer size. After BufferSize is set to 200 by 100, this reports 200
        /// by 100. WindowSize is not clamped to it.
        /// </summary>
        public override Size MaxWindowSize => _BufferSize;

        public override Size MaxPhysicalWindowSize => _BufferSize;

        public override Coordinates CursorPosition
        {
            get
            {
                return _CursorPosition;
            }
            set
            {
                _CursorPosition = value;
            }
        }

        public override Coordinates WindowPosition
        {
            get
            {
                return _WindowPosition;
            }
            set
            {
                _WindowPosition = value;
            }
        }

        public override int CursorSize
        {
            get
            {
                return _CursorSize;
            }
            set
            {
                _CursorSize = value;
            }
        }

        public override string WindowTitle
        {
            get
            {
                return _WindowTitle;
            }
            set
            {
                _WindowTitle = value;
            }
        }

        /// <summary>
        /// No key is ever waiting, since no user types here.
        /// </summary>
        public override bool KeyAvailable => false;

        public override void FlushInputBuffer()
        {
        }

        /// <summary>
        /// The rectangle is ignored and a 0 by 0 array comes back, so a caller reading the screen
        /// gets no cells rather than an error.
        /// </summary>
        public override BufferCell[,] GetBufferContents(Rectangle rectangle)
        {
            return new BufferCell[0, 0];
        }

        public override KeyInfo ReadKey(ReadKeyOptions options)
        {
            // The options are ignored and there is no wait. The result is the all-default KeyInfo,
            // with no key code, character or key-down flag, so a script prompting for a key
            // continues at once.
            return new KeyInfo();
        }

        /// <summary>
        /// Writes and scrolls are discarded, which is why GetBufferContents never reflects them.
        /// </summary>
        public override void ScrollBufferContents(Rectangle source, Coordinates destination, Rectangle clip, BufferCell fill)
        {
        }

        public override void SetBufferContents(Coordinates origin, BufferCell[,] contents)
        {
        }

        public override void SetBufferContents(Rectangle rectangle, BufferCell fill)
        {
        }
    }
}
