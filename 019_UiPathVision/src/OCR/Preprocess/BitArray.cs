/*
 * Fixed-length bit set stored most-significant-bit first in a byte array. It can allocate its own
 * buffer, or wrap an existing one and hand it back.
 */
namespace UiPath.Vision.OCR.Preprocess
{
    class BitArray
    {
        public BitArray()
        {
            _pData = null;
            _nLen = _nSizeBytes = 0;
        }

        ~BitArray()
        {
            Release();
        }

        public bool SetLength(int nLen)
        {
            Release();
            _nLen = nLen;
            _nSizeBytes = (_nLen + 7) / 8;                              // round up to nearest byte
            // The new array starts zeroed, so every bit is clear. For example, 13 bits gives 2
            // bytes.
            _pData = new byte[_nSizeBytes];
            return true;
        }

        public void SetBit(int i)
        {
            // Bit i lives in byte i>>3 under mask 1<<(7-(i&7)). For i=10 that is byte 1, mask
            // 0x20. Indexes are not checked against the stored length.
            _pData[i >> 3] |= (byte)(1 << (7 - (i & 7)));
        }

        public void ClearBit(int i)
        {
            _pData[i >> 3] &= (byte)~(1 << (7 - (i & 7)));
        }

        public bool IsSet(int i)
        {
            return (_pData[i >> 3] & (1 << (7 - (i & 7)))) != 0;
        }

        public void Attach(byte[] ptr, int nNumBits)
        {
            _pData = ptr;
            _nLen = nNumBits;
            _nSizeBytes = (_nLen + 7) / 8;
        }

        public byte[] Detach()
        {
            byte[] pRet = _pData;
            _pData = null;
            Release();
            return pRet;
        }

        private void Release()
        {
            _pData = null;
            _nLen = _nSizeBytes = 0;
        }

        byte[] _pData;
        int _nLen, _nSizeBytes;
    }
}
