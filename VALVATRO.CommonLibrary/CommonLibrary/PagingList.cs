/*
 * Holds a bindable window of page-number labels as strings, with "..." entries marking further
 * pages. GetTotalPages must run first, because both initialize methods read the stored page count.
 * They rebuild the list only when the current page sits at an edge of the shown window.
 */
using System;
using System.ComponentModel;

namespace VALVATRO.CommonLibrary {
    public class PagingList<T> : BindingList<String> {
        private int m_totalPage;

        public int TotalPage {
            get { return m_totalPage; }
            set { m_totalPage = value; }
        }

        public Int32 MaxItemPerPage {
            get { return m_maxItemPerPage; }
            set { m_maxItemPerPage = value; }
        }

        public Int32 MaxDisplayPage {
            get { return m_maxDisplayPage; }
            set { m_maxDisplayPage = value; }
        }

        private int m_maxDisplayPage = 5;
        private int m_maxItemPerPage = 20;

        public PagingList () {
        }

        /// <summary>
        /// Rounds totalItems / MaxItemPerPage up and stores the result. Example: 45 items at 20 per
        /// page is 2.25, so 3. 20 items gives 1 and 0 gives 0. MaxItemPerPage must be positive:
        /// with zero and some items, the ratio is infinite and Convert.ToInt32 throws.
        /// </summary>
        public int GetTotalPages ( int totalItems ) {
            if ( totalItems == 0 )
                return m_totalPage = 0;
            if ( totalItems > m_maxItemPerPage ) {
                double n = ( (double)totalItems ) / ( (double)m_maxItemPerPage );
                m_totalPage = Convert.ToInt32 ( Math.Ceiling ( n ) );
            } else {
                m_totalPage = 1;
            }
            return m_totalPage;
        }

        public void IntializePreviousPaging ( int currentPage ) {
            try {
                if ( currentPage == 1 ) {
                    this.Clear ();
                    // The first window stops at TotalPage, so with 3 pages only 1 to 3 are listed.
                    for ( int i = currentPage; i <= m_maxDisplayPage; i++ ) {
                        if ( i > m_totalPage )
                            break;
                        this.Add ( i.ToString () );
                    }
                } else {
                    // Steps back only when currentPage is the first label. With MaxDisplayPage 5
                    // and labels 6 to 10, page 6 yields 1 to 5. A label that is not found gives -1
                    // and leaves the list as it is.
                    int index = this.IndexOf ( currentPage.ToString () );
                    if ( index == 0 ) {
                        this.Clear ();
                        for ( int i = currentPage - m_maxDisplayPage; i <= currentPage - 1; i++ ) {
                            this.Add ( i.ToString () );
                        }
                    }
                }
            } catch ( Exception e ) {
                throw e;
            }
        }

        public void IntializeNextPaging ( int currentPage ) {
            try {
                if ( currentPage == 1 ) {
                    this.Clear ();
                    for ( int i = currentPage; i <= m_maxDisplayPage; i++ ) {
                        if ( i > m_totalPage )
                            break;
                        this.Add ( i.ToString () );
                    }
                    if ( m_totalPage > m_maxDisplayPage ) {
                        this.Add ( "..." );
                    }
                } else {
                    int index = this.IndexOf ( currentPage.ToString () );
                    // Moves forward only from the last numbered label of a full window. With 12
                    // pages, page 1 lists 1 to 5 and "...". Page 5, at index 4, then yields 6 to
                    // 10 and "...", and page 10 yields 11, 12 and "...".
                    if ( index == m_maxDisplayPage - 1 ) {
                        this.Clear ();
                        if ( index > m_maxDisplayPage ) {
                            this.Add ( "..." );
                        }
                        for ( int i = currentPage + 1; i <= currentPage + m_maxDisplayPage; i++ ) {
                            if ( i > m_totalPage )
                                break;
                            this.Add ( i.ToString () );
                        }
                        if ( m_totalPage > m_maxDisplayPage ) {
                            this.Add ( "..." );
                        }
                    }
                }
            } catch ( Exception e ) {
                throw e;
            }
        }
    }
}
