// std::vector range, iterator and allocator helpers, MD5, and Pop3Core line I/O and parsing.
using System;
using System.Runtime.InteropServices;
using MailLib;
using std;

internal partial class Module1
{
    /// <summary>
    /// Calls DestroyRecord on each 28-byte record in the half-open range [_First, _Last), front to
    /// back; an empty range does nothing and the vector argument is not read.
    /// </summary>
    internal static unsafe void DestroyEntryRange(
      ElementVector* vector,
      ElementRecord* _First,
      ElementRecord* _Last)
    {
      ElementRecord* current = _First;
      if (_First == _Last)
        return;
      do
      {
        DestroyRecord(current);
        current = (ElementRecord*) ((IntPtr) current + 28);
      }
      while (current != _Last);
    }

    /// <summary>
    /// Frees the block with delete; the allocator and count arguments are not used.
    /// </summary>
    internal static unsafe void DeallocateEntryNode(EmptyBlockB* allocator, ElementRecord* _Ptr, uint count)
    {
      delete((void*) _Ptr);
    }

    /// <summary>
    /// Builds a checked iterator as two 32-bit words: the owning container at offset 0 and the
    /// element pointer at offset 4. _Ptr must lie between the container's words at offsets 4 and 8,
    /// end included, or _invalid_parameter_noinfo is raised.
    /// </summary>
    internal static unsafe IntIterator* ConstructIntVectorIterator(
      IntIterator* iterator,
      int* _Ptr,
      _Container_base* _Pvector)
    {
      *(int*) iterator = 0;
      // A null container or a pointer outside the container's stored bounds fails the check.
      if (_Pvector == null || (uint) *(int*) ((IntPtr) _Pvector + 4) > (uint) _Ptr || (uint) _Ptr > (uint) *(int*) ((IntPtr) _Pvector + 8))
        _invalid_parameter_noinfo();
      *(int*) iterator = (int) _Pvector;
      *(int*) ((IntPtr) iterator + 4) = (int) _Ptr;
      return iterator;
    }

    /// <summary>
    /// Both iterators must belong to the same non-null container. The byte difference is shifted
    /// right by 2 to count ints, so a 16-byte gap gives 4.
    /// </summary>
    internal static unsafe int IntVectorIteratorDistance(IntIterator* iterator, IntIterator2* _Right)
    {
      if (*(int*) iterator == 0 || *(int*) iterator != *(int*) _Right)
        _invalid_parameter_noinfo();
      return *(int*) ((IntPtr) iterator + 4) - *(int*) ((IntPtr) _Right + 4) >> 2;
    }

    /// <summary>
    /// Goes by the code, not the name: the result is true when the two stored element pointers
    /// differ.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool AreIntIteratorsEqual(IntIterator2* iterator, IntIterator2* _Right)
    {
      if (*(int*) iterator == 0 || *(int*) iterator != *(int*) _Right)
        _invalid_parameter_noinfo();
      return *(int*) ((IntPtr) iterator + 4) != *(int*) ((IntPtr) _Right + 4);
    }

    /// <summary>
    /// Same layout and bounds check as the int iterator, but for the 28-byte element records.
    /// </summary>
    internal static unsafe ElementIterator* ConstructEntryVectorIterator(ElementIterator* iterator, ElementRecord* _Ptr, _Container_base* _Pvector)
    {
      *(int*) iterator = 0;
      if (_Pvector == null || (uint) *(int*) ((IntPtr) _Pvector + 4) > (uint) _Ptr || (uint) _Ptr > (uint) *(int*) ((IntPtr) _Pvector + 8))
        _invalid_parameter_noinfo();
      *(int*) iterator = (int) _Pvector;
      *(int*) ((IntPtr) iterator + 4) = (int) _Ptr;
      return iterator;
    }

    internal static unsafe int EntryVectorIteratorDistance(ElementIterator* iterator, EntryIterator* _Right)
    {
      if (*(int*) iterator == 0 || *(int*) iterator != *(int*) _Right)
        _invalid_parameter_noinfo();
      // Divides the byte gap by the 28-byte record size; a gap of 84 bytes gives 3 records.
      return (*(int*) ((IntPtr) iterator + 4) - *(int*) ((IntPtr) _Right + 4)) / 28;
    }

    /// <summary>
    /// True when the element pointers differ, after the same-container check.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool AreEntryIteratorsEqual(EntryIterator* iterator, EntryIterator* _Right)
    {
      if (*(int*) iterator == 0 || *(int*) iterator != *(int*) _Right)
        _invalid_parameter_noinfo();
      return *(int*) ((IntPtr) iterator + 4) != *(int*) ((IntPtr) _Right + 4);
    }

    /// <summary>
    /// 1073741823 is 4294967295 / 4, the most 4-byte ints a 32-bit byte count can address.
    /// </summary>
    internal static unsafe uint GetIntMaxSize(EmptyBlockA* allocator) => 1073741823U;

    /// <summary>
    /// 153391689 is 4294967295 / 28 rounded down, the record-count limit for 28-byte entries.
    /// </summary>
    internal static unsafe uint GetEntryMaxSize(EmptyBlockB* allocator) => 153391689U;

    /// <summary>
    /// Same construction and bounds check as ConstructIntVectorIterator, for the IntIterator2
    /// layout.
    /// </summary>
    internal static unsafe IntIterator2* ConstructIntIterator(IntIterator2* iterator, int* _Ptr, _Container_base* _Pvector)
    {
      *(int*) iterator = 0;
      if (_Pvector == null || (uint) *(int*) ((IntPtr) _Pvector + 4) > (uint) _Ptr || (uint) _Ptr > (uint) *(int*) ((IntPtr) _Pvector + 8))
        _invalid_parameter_noinfo();
      *(int*) iterator = (int) _Pvector;
      *(int*) ((IntPtr) iterator + 4) = (int) _Ptr;
      return iterator;
    }

    /// <summary>
    /// Returns the int count between the iterators: the byte gap shifted right by 2.
    /// </summary>
    internal static unsafe int IntIteratorDistance(IntIterator2* iterator, IntIterator2* _Right)
    {
      if (*(int*) iterator == 0 || *(int*) iterator != *(int*) _Right)
        _invalid_parameter_noinfo();
      return *(int*) ((IntPtr) iterator + 4) - *(int*) ((IntPtr) _Right + 4) >> 2;
    }

    /// <summary>
    /// Unlike AreIntIteratorsEqual, this returns true when the element pointers are equal.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool AreIntIteratorsSame(IntIterator2* iterator, IntIterator2* _Right)
    {
      if (*(int*) iterator == 0 || *(int*) iterator != *(int*) _Right)
        _invalid_parameter_noinfo();
      return *(int*) ((IntPtr) iterator + 4) == *(int*) ((IntPtr) _Right + 4);
    }

    /// <summary>
    /// Builds a checked record iterator; the pointer may equal the container's end but not go past
    /// it.
    /// </summary>
    internal static unsafe EntryIterator* ConstructEntryIterator(EntryIterator* iterator, ElementRecord* _Ptr, _Container_base* _Pvector)
    {
      *(int*) iterator = 0;
      if (_Pvector == null || (uint) *(int*) ((IntPtr) _Pvector + 4) > (uint) _Ptr || (uint) _Ptr > (uint) *(int*) ((IntPtr) _Pvector + 8))
        _invalid_parameter_noinfo();
      *(int*) iterator = (int) _Pvector;
      *(int*) ((IntPtr) iterator + 4) = (int) _Ptr;
      return iterator;
    }

    /// <summary>
    /// Record distance: the byte gap divided by 28.
    /// </summary>
    internal static unsafe int EntryIteratorDistance(EntryIterator* iterator, EntryIterator* _Right)
    {
      if (*(int*) iterator == 0 || *(int*) iterator != *(int*) _Right)
        _invalid_parameter_noinfo();
      return (*(int*) ((IntPtr) iterator + 4) - *(int*) ((IntPtr) _Right + 4)) / 28;
    }

    /// <summary>
    /// True when both iterators point at the same record.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool AreEntryIteratorsSame(EntryIterator* iterator, EntryIterator* _Right)
    {
      if (*(int*) iterator == 0 || *(int*) iterator != *(int*) _Right)
        _invalid_parameter_noinfo();
      return *(int*) ((IntPtr) iterator + 4) == *(int*) ((IntPtr) _Right + 4);
    }

    /// <summary>
    /// Zeroes the first word so the proxy holds no container link.
    /// </summary>
    internal static unsafe IteratorProxy* ClearIteratorProxy(IteratorProxy* proxy)
    {
      *(int*) proxy = 0;
      return proxy;
    }

    internal static unsafe IteratorProxyTag* ClearIteratorProxyTag(IteratorProxyTag* proxy)
    {
      *(int*) proxy = 0;
      return proxy;
    }

    /// <summary>
    /// Copies the ints in [_First, _Last) to _Dest with memmove_s, so overlapping ranges copy
    /// correctly, and returns the end of the written range. For 3 ints, 12 bytes are moved and the
    /// result is _Dest + 3.
    /// </summary>
    internal static unsafe int* CopyIntRange(
      int* _First,
      int* _Last,
      int* _Dest)
    {
      int count = (int) _Last - (int) _First >> 2;
      int byteCount = count * 4;
      int* end = (int*) ((IntPtr) _Dest + byteCount);
      // An empty or reversed range skips the copy, but the returned end still uses the computed
      // count.
      if (count > 0)
        memmove_s((void*) _Dest, (uint) byteCount, (void*) _First, (uint) byteCount);
      return end;
    }

    /// <summary>
    /// Writes *_Val into _Count consecutive ints; a zero count writes nothing. The allocator is not
    /// used.
    /// </summary>
    internal static unsafe void FillIntRange(
      int* _First,
      uint _Count,
      int* _Val,
      EmptyBlockA* _Al)
    {
      uint remaining = _Count;
      int* current = _First;
      if (0U < _Count)
      {
        do
        {
          *current = *_Val;
          --remaining;
          ++current;
        }
        while (remaining > 0U);
      }
    }

    /// <summary>
    /// Copy-constructs each record into the matching slot of _Dest by keeping the constant byte
    /// distance between source and destination. The returned end is _Dest plus the whole-record
    /// length of the source range.
    /// </summary>
    internal static unsafe ElementRecord* CopyEntryRangeConstruct(ElementRecord* _First, ElementRecord* _Last, ElementRecord* _Dest)
    {
      ElementRecord* end = (ElementRecord*) ((IntPtr) _Dest + ((int) _Last - (int) _First) / 28 * 28);
      ElementRecord* current = _First;
      if (_First != _Last)
      {
        int offset = (int) _Dest - (int) _First;
        do
        {
          CopyRecord((ElementRecord*) ((IntPtr) current + offset), current);
          current = (ElementRecord*) ((IntPtr) current + 28);
        }
        while (current != _Last);
      }
      return end;
    }

    /// <summary>
    /// Ints need no destruction, so this does nothing.
    /// </summary>
    internal static unsafe void DestroyIntRange(
      int* _First,
      int* _Last,
      EmptyBlockA* _Al)
    {
    }

    /// <summary>
    /// Same memmove_s copy as CopyIntRange; the vector argument is not read.
    /// </summary>
    internal static unsafe int* CopyIntRangeUninit(
      IntVector* vector,
      int* _First,
      int* _Last,
      int* _Ptr)
    {
      uint count = (uint) ((int) _Last - (int) _First >> 2);
      int byteCount = (int) count * 4;
      int* end = (int*) ((IntPtr) _Ptr + byteCount);
      if (count > 0U)
        memmove_s((void*) _Ptr, (uint) byteCount, (void*) _First, (uint) byteCount);
      return end;
    }

    /// <summary>
    /// Assigns *_Val to every int in [_First, _Last); an empty range writes nothing.
    /// </summary>
    internal static unsafe void FillIntRangeByValue(
      int* _First,
      int* _Last,
      int* _Val)
    {
      int* current = _First;
      if (_First == _Last)
        return;
      do
      {
        *current = *_Val;
        ++current;
      }
      while (current != _Last);
    }

    /// <summary>
    /// Copies [_First, _Last) so that it ends at _Dest and returns the start of the written block.
    /// memmove_s allows the destination to overlap the source on the right.
    /// </summary>
    internal static unsafe int* CopyIntRangeBackward(
      int* _First,
      int* _Last,
      int* _Dest)
    {
      int count = (int) _Last - (int) _First >> 2;
      int byteCount = count * 4;
      // The destination start is _Dest minus the byte length; for 2 ints it is 8 bytes before
      // _Dest.
      int* start = (int*) ((IntPtr) _Dest - byteCount);
      if (count > 0)
        memmove_s((void*) start, (uint) byteCount, (void*) _First, (uint) byteCount);
      return start;
    }

    /// <summary>
    /// Calls DestroyRecord on each record in the range; the allocator is ignored.
    /// </summary>
    internal static unsafe void DestroyEntries(ElementRecord* _First, ElementRecord* _Last, EmptyBlockB* _Al)
    {
      ElementRecord* current = _First;
      if (_First == _Last)
        return;
      do
      {
        DestroyRecord(current);
        current = (ElementRecord*) ((IntPtr) current + 28);
      }
      while (current != _Last);
    }

    /// <summary>
    /// Copy-assigns *_Val into each record slot in [_First, _Last).
    /// </summary>
    internal static unsafe void FillEntryRange(ElementRecord* _First, ElementRecord* _Last, ElementRecord* _Val)
    {
      ElementRecord* current = _First;
      if (_First == _Last)
        return;
      do
      {
        CopyRecord(current, _Val);
        current = (ElementRecord*) ((IntPtr) current + 28);
      }
      while (current != _Last);
    }

    /// <summary>
    /// Moves records into the block ending at _Dest, walking from the back so a destination shifted
    /// right over the same storage is not overwritten before it is read. Records are exchanged with
    /// Swap instead of copied, so each source slot takes the old destination contents.
    /// </summary>
    internal static unsafe ElementRecord* CopyEntryRangeBackward(ElementRecord* _First, ElementRecord* _Last, ElementRecord* _Dest)
    {
      ElementRecord* start = (ElementRecord*) ((IntPtr) _Dest - ((int) _Last - (int) _First) / 28 * 28);
      ElementRecord* current = _Last;
      if (_First != _Last)
      {
        // The fixed distance between the destination end and _Last places each source record
        // opposite its target.
        int offset = (int) _Dest - (int) _Last;
        do
        {
          current = (ElementRecord*) ((IntPtr) current - 28);
          Swap((ElementRecord*) ((IntPtr) current + offset), current);
        }
        while (current != _First);
      }
      return start;
    }

    /// <summary>
    /// Unwraps an int pointer iterator to the raw pointer it holds.
    /// </summary>
    internal static unsafe int* GetIntIteratorBase(int** _It) => *_It;

    /// <summary>
    /// Returns the caller's tag storage untouched; only the tag type matters for choosing a copy
    /// routine.
    /// </summary>
    internal static unsafe random_access_iterator_tag* GetIntRandomAccessTag(
      random_access_iterator_tag* tag,
      int** first,
      int** last)
    {
      return tag;
    }

    /// <summary>
    /// Returns an empty tag value that marks plain int pointers, which can be copied with memmove.
    /// </summary>
    internal static unsafe _Scalar_ptr_iterator_tag GetScalarPtrIteratorTag(
      int** first,
      int** last)
    {
      _Scalar_ptr_iterator_tag scalarPtrIteratorTag = default(_Scalar_ptr_iterator_tag);
      return scalarPtrIteratorTag;
    }

    /// <summary>
    /// memmove_s copy chosen for int pointers; the three tag parameters only select this overload.
    /// </summary>
    internal static unsafe int* CopyIntRangeRandomAccess(
      int* _First,
      int* _Last,
      int* _Dest,
      random_access_iterator_tag iteratorCategory,
      _Scalar_ptr_iterator_tag pointerCategory,
      _Range_checked_iterator_tag checkedCategory)
    {
      int count = (int) _Last - (int) _First >> 2;
      int byteCount = count * 4;
      int* end = (int*) ((IntPtr) _Dest + byteCount);
      if (count > 0)
        memmove_s((void*) _Dest, (uint) byteCount, (void*) _First, (uint) byteCount);
      return end;
    }

    /// <summary>
    /// Fills _Count ints with *_Val; the allocator and tags are not read.
    /// </summary>
    internal static unsafe void FillIntRangeScalarTag(
      int* _First,
      uint _Count,
      int* _Val,
      EmptyBlockA* allocator,
      _Scalar_ptr_iterator_tag pointerCategory,
      _Range_checked_iterator_tag checkedCategory)
    {
      uint remaining = _Count;
      int* current = _First;
      if (0U >= _Count)
        return;
      do
      {
        *current = *_Val;
        --remaining;
        ++current;
      }
      while (remaining > 0U);
    }

    /// <summary>
    /// Unwraps a record iterator to its raw pointer.
    /// </summary>
    internal static unsafe ElementRecord* GetEntryIteratorBase(ElementRecord** _It) => *_It;

    internal static unsafe random_access_iterator_tag* GetEntryRandomAccessTag(
      random_access_iterator_tag* tag,
      ElementRecord** first,
      ElementRecord** last)
    {
      return tag;
    }

    /// <summary>
    /// Returns an empty tag value that marks records as needing element-wise copying rather than
    /// memmove.
    /// </summary>
    internal static unsafe _Nonscalar_ptr_iterator_tag GetNonscalarPtrIteratorTag(
      ElementRecord** first,
      ElementRecord** last)
    {
      _Nonscalar_ptr_iterator_tag nonscalarPtrIteratorTag = default(_Nonscalar_ptr_iterator_tag);
      return nonscalarPtrIteratorTag;
    }

    /// <summary>
    /// Element-wise copy construction of records, with the same end computation as
    /// CopyEntryRangeConstruct.
    /// </summary>
    internal static unsafe ElementRecord* CopyEntryRangeRandomAccess(
      ElementRecord* _First,
      ElementRecord* _Last,
      ElementRecord* _Dest,
      random_access_iterator_tag iteratorCategory,
      _Nonscalar_ptr_iterator_tag pointerCategory,
      _Range_checked_iterator_tag checkedCategory)
    {
      ElementRecord* end = (ElementRecord*) ((IntPtr) _Dest + ((int) _Last - (int) _First) / 28 * 28);
      ElementRecord* current = _First;
      if (_First != _Last)
      {
        int offset = (int) _Dest - (int) _First;
        do
        {
          CopyRecord((ElementRecord*) ((IntPtr) current + offset), current);
          current = (ElementRecord*) ((IntPtr) current + 28);
        }
        while (current != _Last);
      }
      return end;
    }

    /// <summary>
    /// Tagged variant that does nothing because ints need no destruction.
    /// </summary>
    internal static unsafe void DestroyIntRange(
      int* _First,
      int* _Last,
      EmptyBlockA* _Al,
      _Scalar_ptr_iterator_tag pointerCategory)
    {
    }

    /// <summary>
    /// memmove_s copy into uninitialized int storage; the allocator is unused.
    /// </summary>
    internal static unsafe int* CopyIntRangeAlloc(
      int* _First,
      int* _Last,
      int* _Dest,
      EmptyBlockA* _Al)
    {
      uint count = (uint) ((int) _Last - (int) _First >> 2);
      int byteCount = (int) count * 4;
      int* end = (int*) ((IntPtr) _Dest + byteCount);
      if (count > 0U)
        memmove_s((void*) _Dest, (uint) byteCount, (void*) _First, (uint) byteCount);
      return end;
    }

    /// <summary>
    /// Assigns *_Val to each int up to _Last, advancing _First itself.
    /// </summary>
    internal static unsafe void AssignIntRange(
      int* _First,
      int* _Last,
      int* _Val)
    {
      while (_First != _Last)
      {
        *_First = *_Val;
        ++_First;
      }
    }

    /// <summary>
    /// Returns an empty move-category tag for int iterators.
    /// </summary>
    internal static unsafe _Undefined_move_tag GetUndefinedMoveTag(int** iterator)
    {
      _Undefined_move_tag undefinedMoveTag = default(_Undefined_move_tag);
      return undefinedMoveTag;
    }

    /// <summary>
    /// Backward int copy through memmove_s that returns the start of the destination block.
    /// </summary>
    internal static unsafe int* CopyIntRangeBackwardTagged(
      int* _First,
      int* _Last,
      int* _Dest,
      random_access_iterator_tag _First_dest_cat,
      _Undefined_move_tag moveCategory,
      _Range_checked_iterator_tag checkedCategory)
    {
      int count = (int) _Last - (int) _First >> 2;
      int byteCount = count * 4;
      int* start = (int*) ((IntPtr) _Dest - byteCount);
      if (count > 0)
        memmove_s((void*) start, (uint) byteCount, (void*) _First, (uint) byteCount);
      return start;
    }

    /// <summary>
    /// Destroys each record, advancing the parameter itself until it reaches _Last.
    /// </summary>
    internal static unsafe void DestroyEntries(
      ElementRecord* _First,
      ElementRecord* _Last,
      EmptyBlockB* _Al,
      _Nonscalar_ptr_iterator_tag pointerCategory)
    {
      while (_First != _Last)
      {
        DestroyRecord(_First);
        _First = (ElementRecord*) ((IntPtr) _First + 28);
      }
    }

    /// <summary>
    /// Copy-assigns *_Val into each record in the range.
    /// </summary>
    internal static unsafe void AssignEntryRange(ElementRecord* _First, ElementRecord* _Last, ElementRecord* _Val)
    {
      while (_First != _Last)
      {
        CopyRecord(_First, _Val);
        _First = (ElementRecord*) ((IntPtr) _First + 28);
      }
    }

    /// <summary>
    /// Returns the tag that makes backward moves of records use Swap.
    /// </summary>
    internal static unsafe _Swap_move_tag GetSwapMoveTag(ElementRecord** iterator)
    {
      _Swap_move_tag swapMoveTag = default(_Swap_move_tag);
      return swapMoveTag;
    }

    /// <summary>
    /// Same swap-based backward move as CopyEntryRangeBackward, selected by the swap-move tag.
    /// </summary>
    internal static unsafe ElementRecord* CopyEntryRangeBackwardSwap(
      ElementRecord* _First,
      ElementRecord* _Last,
      ElementRecord* _Dest,
      random_access_iterator_tag iteratorCategory,
      _Swap_move_tag _Move_cat,
      _Range_checked_iterator_tag checkedCategory)
    {
      ElementRecord* start = (ElementRecord*) ((IntPtr) _Dest - ((int) _Last - (int) _First) / 28 * 28);
      ElementRecord* current = _Last;
      if (_First != _Last)
      {
        int offset = (int) _Dest - (int) _Last;
        do
        {
          current = (ElementRecord*) ((IntPtr) current - 28);
          Swap((ElementRecord*) ((IntPtr) current + offset), current);
        }
        while (current != _First);
      }
      return start;
    }

    /// <summary>
    /// Copy-constructs *_Val into the storage at _Ptr; a null _Ptr does nothing. If ConstructRecord
    /// throws, the flag is still false and the finally block calls the placement delete with the
    /// same storage.
    /// </summary>
    internal static unsafe void ConstructEntryChecked(EmptyBlockB* allocator, ElementRecord* _Ptr, ElementRecord* _Val)
    {
      ElementRecord* entry = _Ptr;
      void* memory = (void*) _Ptr;
      bool constructed = false;
      try
      {
        if (_Ptr == null)
        {
          constructed = true;
        }
        else
        {
          ConstructRecord(_Ptr, _Val);
          constructed = true;
        }
      }
      finally
      {
        if (!constructed)
          delete((void*) entry, memory);
      }
    }

    /// <summary>
    /// Destroys one record in place without freeing its storage.
    /// </summary>
    internal static unsafe void DestroyEntry(EmptyBlockB* allocator, ElementRecord* _Ptr) => DestroyRecord(_Ptr);

    /// <summary>
    /// Unwraps the pointer; the base tag only selects this overload.
    /// </summary>
    internal static unsafe int* GetIntIteratorBase(int** _It, _Unchanged_checked_iterator_base_type_tag baseTag) => *_It;

    /// <summary>
    /// Writes *_Val into _Count ints starting at _First.
    /// </summary>
    internal static unsafe void FillIntCount(
      int* _First,
      uint _Count,
      int* _Val)
    {
      uint remaining = _Count;
      int* current = _First;
      if (0U >= _Count)
        return;
      do
      {
        *current = *_Val;
        --remaining;
        ++current;
      }
      while (remaining > 0U);
    }

    internal static unsafe ElementRecord* GetEntryIteratorBase(
      ElementRecord** _It,
      _Unchanged_checked_iterator_base_type_tag baseTag)
    {
      return *_It;
    }

    /// <summary>
    /// Copies records one at a time toward higher addresses and returns the slot after the last one
    /// written; the source range is not required to be random-access.
    /// </summary>
    internal static unsafe ElementRecord* CopyEntryRangeForward(
      ElementRecord* _First,
      ElementRecord* _Last,
      ElementRecord* _Dest,
      forward_iterator_tag iteratorCategory,
      _Nonscalar_ptr_iterator_tag pointerCategory,
      _Range_checked_iterator_tag checkedCategory)
    {
      while (_First != _Last)
      {
        CopyRecord(_Dest, _First);
        _Dest = (ElementRecord*) ((IntPtr) _Dest + 28);
        _First = (ElementRecord*) ((IntPtr) _First + 28);
      }
      return _Dest;
    }

    /// <summary>
    /// memmove_s copy of ints; the allocator and tags are not read.
    /// </summary>
    internal static unsafe int* CopyIntRangeUndefinedMove(
      int* _First,
      int* _Last,
      int* _Dest,
      EmptyBlockA* _Al,
      _Undefined_move_tag moveCategory,
      _Range_checked_iterator_tag checkedCategory)
    {
      uint count = (uint) ((int) _Last - (int) _First >> 2);
      int byteCount = (int) count * 4;
      int* end = (int*) ((IntPtr) _Dest + byteCount);
      if (count > 0U)
        memmove_s((void*) _Dest, (uint) byteCount, (void*) _First, (uint) byteCount);
      return end;
    }

    /// <summary>
    /// Backward int copy returning the start of the block that ends at _Dest.
    /// </summary>
    internal static unsafe int* CopyIntRangeBackwardScalar(
      int* _First,
      int* _Last,
      int* _Dest,
      random_access_iterator_tag iteratorCategory,
      _Scalar_ptr_iterator_tag pointerCategory,
      _Range_checked_iterator_tag checkedCategory)
    {
      int count = (int) _Last - (int) _First >> 2;
      int byteCount = count * 4;
      int* start = (int*) ((IntPtr) _Dest - byteCount);
      if (count > 0)
        memmove_s((void*) start, (uint) byteCount, (void*) _First, (uint) byteCount);
      return start;
    }

    /// <summary>
    /// Walks _Last and _Dest backward together, swapping each pair, until _Last reaches _First. It
    /// returns the new start of the destination.
    /// </summary>
    internal static unsafe ElementRecord* CopyEntryRangeBackwardForward(
      ElementRecord* _First,
      ElementRecord* _Last,
      ElementRecord* _Dest,
      forward_iterator_tag iteratorCategory,
      _Swap_move_tag moveCategory,
      _Range_checked_iterator_tag checkedCategory)
    {
      while (_First != _Last)
      {
        _Last = (ElementRecord*) ((IntPtr) _Last - 28);
        _Dest = (ElementRecord*) ((IntPtr) _Dest - 28);
        Swap(_Dest, _Last);
      }
      return _Dest;
    }

    /// <summary>
    /// Same guarded construction as ConstructEntryChecked, without an allocator argument.
    /// </summary>
    internal static unsafe void ConstructEntryGuarded(ElementRecord* _Ptr, ElementRecord* _Val)
    {
      ElementRecord* entry = _Ptr;
      void* memory = (void*) _Ptr;
      bool constructed = false;
      try
      {
        if (_Ptr == null)
        {
          constructed = true;
        }
        else
        {
          ConstructRecord(_Ptr, _Val);
          constructed = true;
        }
      }
      finally
      {
        if (!constructed)
          delete((void*) entry, memory);
      }
    }

    /// <summary>
    /// Destroys one record in place.
    /// </summary>
    internal static unsafe void DestroyEntryAt(ElementRecord* _Ptr) => DestroyRecord(_Ptr);

    /// <summary>
    /// Runs the record's destructor and frees its memory only when bit 0 of flags is set. The
    /// pointer is returned either way.
    /// </summary>
    internal static unsafe void* DeleteEntry(ElementRecord* entry, uint flags)
    {
      DestroyRecord(entry);
      if ((flags & 1U) != 0U)
        delete((void*) entry);
      return (void*) entry;
    }

    /// <summary>
    /// Passes the tag storage back unchanged; only its type matters.
    /// </summary>
    internal static unsafe random_access_iterator_tag* GetRandomAccessTagAlt(
      random_access_iterator_tag* tag,
      int** iterator)
    {
      return tag;
    }

    /// <summary>
    /// Count-based int fill; the tags only choose the overload.
    /// </summary>
    internal static unsafe void FillIntCountTagged(
      int* _First,
      uint _Count,
      int* _Val,
      random_access_iterator_tag iteratorCategory,
      _Range_checked_iterator_tag checkedCategory)
    {
      uint remaining = _Count;
      int* current = _First;
      if (0U >= _Count)
        return;
      do
      {
        *current = *_Val;
        --remaining;
        ++current;
      }
      while (remaining > 0U);
    }

    /// <summary>
    /// memmove_s copy into int storage; the allocator is ignored.
    /// </summary>
    internal static unsafe int* CopyIntRangeWithAlloc(
      int* _First,
      int* _Last,
      int* _Dest,
      EmptyBlockA* _Al)
    {
      uint count = (uint) ((int) _Last - (int) _First >> 2);
      int byteCount = (int) count * 4;
      int* end = (int*) ((IntPtr) _Dest + byteCount);
      if (count > 0U)
        memmove_s((void*) _Dest, (uint) byteCount, (void*) _First, (uint) byteCount);
      return end;
    }

    /// <summary>
    /// Exchanges the contents of two records through Swap.
    /// </summary>
    internal static unsafe void SwapEntries(ElementRecord* _Left, ElementRecord* _Right) => Swap(_Left, _Right);

    /// <summary>
    /// Fills by advancing _First and counting _Count down, with no separate locals.
    /// </summary>
    internal static unsafe void FillIntCountTagged(
      int* _First,
      uint _Count,
      int* _Val,
      _Range_checked_iterator_tag checkedCategory)
    {
      if (0U >= _Count)
        return;
      do
      {
        *_First = *_Val;
        --_Count;
        ++_First;
      }
      while (_Count > 0U);
    }

    /// <summary>
    /// Tagged int copy through memmove_s, returning the end of the written range.
    /// </summary>
    internal static unsafe int* CopyIntRangeCheckedAlloc(
      int* _First,
      int* _Last,
      int* _Dest,
      EmptyBlockA* allocator,
      _Scalar_ptr_iterator_tag pointerCategory,
      _Range_checked_iterator_tag checkedCategory)
    {
      uint count = (uint) ((int) _Last - (int) _First >> 2);
      int byteCount = (int) count * 4;
      int* end = (int*) ((IntPtr) _Dest + byteCount);
      if (count > 0U)
        memmove_s((void*) _Dest, (uint) byteCount, (void*) _First, (uint) byteCount);
      return end;
    }

    /// <summary>
    /// Forwards the message to DispatchMessageA and returns its result.
    /// </summary>
    internal static unsafe int DispatchMessage(tagMSG* lpMsg) => DispatchMessageA(lpMsg);

    /// <summary>
    /// Converts a 64-bit time value to local broken-down time with _localtime64.
    /// </summary>
    internal static unsafe tm* GetLocalTime(long* _Time) => _localtime64(_Time);

    /// <summary>
    /// Reads the current 64-bit time, also storing it through _Time when that pointer is given.
    /// </summary>
    internal static unsafe long GetCurrentTime64(long* _Time) => _time64(_Time);

    /// <summary>
    /// Sets up an MD5 context: four 32-bit state words at offsets 0 to 12, a 64-bit bit count at
    /// offsets 16 and 20, and a 64-byte buffer from offset 24. The bit count is cleared and the
    /// state gets the standard MD5 starting values.
    /// </summary>
    internal static unsafe void MD5Init(MD5_CTX* context)
    {
      *(int*) ((IntPtr) context + 20) = 0;
      *(int*) ((IntPtr) context + 16) = 0;
      *(int*) context = 1732584193;
      *(int*) ((IntPtr) context + 4) = -271733879;
      *(int*) ((IntPtr) context + 8) = -1732584194;
      *(int*) ((IntPtr) context + 12) = 271733878;
    }

    /// <summary>
    /// Feeds inputLen bytes into the hash. Bytes first fill the partly used buffer, each complete
    /// 64-byte block is transformed, and any tail is kept in the buffer for the next call. Example:
    /// with 10 bytes buffered and 200 new bytes, 54 bytes complete the buffer, blocks at input+54
    /// and input+118 are transformed, and the last 18 bytes stay buffered.
    /// </summary>
    internal static unsafe void MD5Update(
      MD5_CTX* context,
      byte* input,
      uint inputLen)
    {
      // The low count word holds bits, so shifting right by 3 gives bytes, and masking with 63
      // gives the buffer fill level.
      uint index = *(uint*) ((IntPtr) context + 16) >> 3 & 63U;
      uint bitCount = inputLen * 8U + *(uint*) ((IntPtr) context + 16);
      *(int*) ((IntPtr) context + 16) = (int) bitCount;
      // If the new low word is smaller than the bits just added, it wrapped, so one is carried
      // into the high word.
      if (bitCount < inputLen << 3)
        ++*(int*) ((IntPtr) context + 20);
      *(int*) ((IntPtr) context + 20) += (int) (inputLen >> 29);
      uint partLen = 64U - index;
      uint offset;
      if (inputLen >= partLen)
      {
        uint i = 0;
        if (0U < partLen)
        {
          byte* buffer = (byte*) ((IntPtr) context + (int) index + 24);
          do
          {
            buffer[i] = input[i];
            ++i;
          }
          while (i < partLen);
        }
        // The buffer is now full, so it is hashed as one block.
        MD5Transform((uint*) context, (byte*) ((IntPtr) context + 24));
        offset = partLen;
        uint blockEnd = partLen + 63U;
        // blockEnd is the index of the last byte of the next block, so the loop runs only while a
        // complete 64-byte block remains.
        if (blockEnd < inputLen)
        {
          // input - 63 + blockEnd equals input + offset, which is where the next block starts.
          byte* blockBase = input - 63;
          do
          {
            MD5Transform((uint*) context, blockBase + blockEnd);
            offset += 64U;
            blockEnd += 64U;
          }
          while (blockEnd < inputLen);
        }
        // Every buffered byte has been consumed, so leftover input goes to the start of the
        // buffer.
        index = 0;
      }
      else
        offset = 0;
      uint j = 0;
      uint rest = inputLen - offset;
      if (0U >= rest)
        return;
      byte* source = input + offset;
      byte* target = (byte*) ((IntPtr) context + (int) index + 24);
      do
      {
        target[j] = source[j];
        ++j;
      }
      while (j < rest);
    }

    /// <summary>
    /// Writes each 32-bit word as four bytes, least significant first. The count is len / 4 rounded
    /// up, so len 16 writes 4 words.
    /// </summary>
    internal static unsafe void EncodeUintToBytes(byte* output, uint* input, uint len)
    {
      if (0U >= len)
        return;
      byte* target = output + 1;
      // Both pointers start inside the first element, so the -2 to +1 byte offsets cover bytes 0
      // to 3 of each word.
      uint* source = (uint*) ((IntPtr) input + 2);
      uint count = (len - 1U >> 2) + 1U;
      do
      {
        *(sbyte*) ((IntPtr) target - 1) = (sbyte) *(int*) ((IntPtr) source - 2);
        *target = *(byte*) ((IntPtr) source - 1);
        *(byte*) ((IntPtr) target + 1) = *(byte*) source;
        *(byte*) ((IntPtr) target + 2) = *(byte*) ((IntPtr) source + 1);
        ++source;
        target += 4;
        --count;
      }
      while (count > 0U);
    }

    /// <summary>
    /// Builds each 32-bit word from four bytes, least significant first. The number of words is len
    /// / 4 rounded up.
    /// </summary>
    internal static unsafe void DecodeBytesToUint(uint* output, byte* input, uint len)
    {
      if (0U >= len)
        return;
      uint* target = output;
      byte* source = input + 2;
      uint count = (len - 1U >> 2) + 1U;
      do
      {
        *target = (uint) (((source[1] << 8 | *source) << 8 | source[-1]) << 8 | source[-2]);
        ++target;
        source += 4;
        --count;
      }
      while (count > 0U);
    }

    /// <summary>
    /// Copies len bytes forward, one at a time, reading through the fixed distance between input
    /// and output.
    /// </summary>
    internal static unsafe void CopyBytes(byte* output, byte* input, uint len)
    {
      if (0U >= len)
        return;
      byte* target = output;
      int offset = (int) input - (int) output;
      uint remaining = len;
      do
      {
        *target = *(byte*) ((IntPtr) target + offset);
        ++target;
        --remaining;
      }
      while (remaining > 0U);
    }

    /// <summary>
    /// Releases the core's resources and frees the object only when bit 0 of flags is set.
    /// </summary>
    internal static unsafe void* DeletePop3Core(Pop3Core* core, uint flags)
    {
      ReleasePop3Core(core);
      if ((flags & 1U) != 0U)
        delete((void*) core);
      return (void*) core;
    }

    /// <summary>
    /// Reads one byte at a time, through SSL when a context is set at offset 33216 or through recv
    /// on the socket at offset 104 otherwise, into the buffer at offset 112. It stops at CR LF,
    /// replaces the CR with a terminator, traces the line and returns the buffer. A read of zero or
    /// fewer bytes stores WSAGetLastError at offset 8 and returns null.
    /// </summary>
    internal static unsafe sbyte* ReadLine(Pop3Core* core)
    {
      sbyte* current = (sbyte*) ((IntPtr) core + 112);
      // The pointer stops advancing at the last buffer byte, so an overlong line keeps overwriting
      // that byte.
      sbyte* lastSlot = (sbyte*) ((IntPtr) core + 33216 - 1);
      sbyte previous = 0;
      uint startTick = GetTickCount();
      int* sslSlot = (int*) ((IntPtr) core + 33216);
      while (true)
      {
        uint ssl = (uint) *sslSlot;
        int received = ssl != 0U
          ? SslRead((SslContextHandle*) ssl, (_SSL_INFO*) *(int*) ((IntPtr) core + 33220), current, 1)
          : recv((uint) *(int*) ((IntPtr) core + 104), current, 1, 0);
        if (received <= 0)
        {
          *(int*) ((IntPtr) core + 8) = WSAGetLastError();
          return null;
        }
        if (received > 0)
        {
          // A line is complete only when LF directly follows CR; a lone LF is kept as data.
          if (previous == 13 && *current == 10)
          {
            current[-1] = 0;
            TraceData(core, (sbyte*) ((IntPtr) core + 112));
            return (sbyte*) ((IntPtr) core + 112);
          }
          previous = *current;
          if (current < lastSlot)
            ++current;
        }
        else if (*(int*) ((IntPtr) core + 96) > 0 && GetTickCount() - startTick > (uint) *(int*) ((IntPtr) core + 96))
        {
          *(int*) ((IntPtr) core + 8) = -1;
          return null;
        }
      }
    }

    /// <summary>
    /// Reads up to iCount response lines into a new array and stops early at a line starting with
    /// '.'. The number read is stored in the core at offset 44 and in *MsgIDNum. On a read failure
    /// the array is set to null and -1 is returned.
    /// </summary>
    internal static unsafe short ReadMessageIds(
      Pop3Core* core,
      int iCount,
      short* MsgIDNum,
      ref string[] MsgIDList)
    {
      MsgIDList = new string[iCount];
      int index = 0;
      while (index < iCount)
      {
        sbyte* line = ReadLine(core);
        if (line == null)
        {
          MsgIDList = null;
          return -1;
        }
        if (*line == 46)
          break;
        MsgIDList[index] = new string(line);
        ++index;
      }
      // When all iCount slots were filled without seeing the '.' line, one more line is read to
      // consume it.
      if (index == iCount)
        ReadLine(core);
      *(short*) ((IntPtr) core + 44) = (short) index;
      *MsgIDNum = (short) index;
      return 0;
    }

    /// <summary>
    /// Removes a leading double quote by shifting the string left, and also removes a trailing
    /// quote if there is one. Example: "ab" with quotes (length 4) becomes ab" (length 3), then ab.
    /// </summary>
    internal static unsafe sbyte* StripQuotes(Pop3Core* core, sbyte* text)
    {
      if (*text == 34)
      {
        sbyte* end = text;
        do
        {
          ++end;
        }
        while (*end != 0);
        int length = (int) (end - text);
        if (length > 0)
        {
          // Moving length bytes from text+1 also carries the terminator.
          memmove((void*) text, (void*) (text + 1), (uint) length);
          --length;
          if (length > 0 && text[length - 1] == 34)
            text[length - 1] = 0;
        }
      }
      return text;
    }

    /// <summary>
    /// Replaces trailing spaces with terminators, working back from the last character and stopping
    /// at the first character that is not a space; the first character is never cleared.
    /// </summary>
    internal static unsafe sbyte* TrimTrailingSpaces(Pop3Core* core, sbyte* text)
    {
      sbyte* end = text;
      if (*text != 0)
      {
        do
        {
          ++end;
        }
        while (*end != 0);
      }
      uint length = (uint) (end - text);
      sbyte* last = text + (int) length - 1;
      if (*last == 32)
      {
        while (last > text)
        {
          *last = 0;
          --last;
          if (*last != 32)
            break;
        }
      }
      return text;
    }

    /// <summary>
    /// Drops one trailing double quote, then replaces every '?' and '/' with '_'. DBCS lead bytes
    /// and the byte after them are skipped so that a trail byte is never changed.
    /// </summary>
    internal static unsafe void SanitizeFileName(Pop3Core* core, sbyte* lpFileName)
    {
      sbyte* end = lpFileName;
      if (*lpFileName != 0)
      {
        do
        {
          ++end;
        }
        while (*end != 0);
      }
      uint length = (uint) (end - lpFileName);
      if (lpFileName[(int) (length - 1U)] == 34)
        lpFileName[(int) (length - 1U)] = 0;
      sbyte* current = lpFileName;
      if (*lpFileName == 0)
        return;
      do
      {
        if (IsDBCSLeadByte((byte) *current) != 0)
        {
          current += 2;
        }
        else
        {
          sbyte ch = *current;
          if (ch == 63 || ch == 47)
            *current = 95;
          ++current;
        }
      }
      while (*current != 0);
    }

    /// <summary>
    /// Reads and discards lines until one starts with '.' or a read fails.
    /// </summary>
    internal static unsafe void SkipMultilineResponse(Pop3Core* core)
    {
      sbyte* line = ReadLine(core);
      if (line == null)
        return;
      while (*line != 46)
      {
        line = ReadLine(core);
        if (line == null)
          break;
      }
    }

    /// <summary>
    /// Cuts the path down to the text after its last backslash. DBCS pairs are skipped so a trail
    /// byte equal to a backslash is not taken as a separator. Example: dir\a.txt becomes a.txt; a
    /// path with no backslash is left unchanged.
    /// </summary>
    internal static unsafe void StripDirectory(Pop3Core* core, CString* path)
    {
      sbyte* current = GetBuffer(path, 0);
      sbyte ch = *current;
      if (ch == 0)
        return;
      sbyte* lastSeparator = null;
      do
      {
        if (IsDBCSLeadByte((byte) ch) != 0)
        {
          current += 2;
        }
        else
        {
          if (*current == 92)
            lastSeparator = current;
          ++current;
        }
        ch = *current;
      }
      while (ch != 0);
      if (lastSeparator == null)
        return;
      AssignFrom(path, lastSeparator + 1);
    }

    /// <summary>
    /// Calls WSACleanup only when the flag byte at offset 88 is set, and always returns 0.
    /// </summary>
    internal static unsafe short CleanupWinsock(Pop3Core* core)
    {
      if (*(byte*) ((IntPtr) core + 88) != 0)
        WSACleanup();
      return 0;
    }

    /// <summary>
    /// Shuts down SSL before closing the socket at offset 104, so the SSL layer still has its
    /// socket. It then zeroes the socket field, releases the SSL session, unloads and frees the
    /// context handle, and clears offset 33216 so later reads use plain recv.
    /// </summary>
    internal static unsafe void CloseConnection(Pop3Core* core)
    {
      uint ssl = (uint) *(int*) ((IntPtr) core + 33216);
      if (ssl != 0U)
        SslShutdown((SslContextHandle*) ssl, (_SSL_INFO*) *(int*) ((IntPtr) core + 33220));
      closesocket((uint) *(int*) ((IntPtr) core + 104));
      *(int*) ((IntPtr) core + 104) = 0;
      uint sslToRelease = (uint) *(int*) ((IntPtr) core + 33216);
      if (sslToRelease != 0U)
      {
        SslRelease((SslContextHandle*) sslToRelease, (_SSL_INFO*) *(int*) ((IntPtr) core + 33220));
        SslContextHandle* handle = (SslContextHandle*) *(int*) ((IntPtr) core + 33216);
        if (handle != null)
        {
          UnloadLibrary(handle);
          delete((void*) handle);
        }
        *(int*) ((IntPtr) core + 33216) = 0;
      }
      // Winsock is cleaned up only when the flag byte at offset 88 is set.
      if (*(byte*) ((IntPtr) core + 88) != 0)
        WSACleanup();
    }
}
